/*
 * Watches order changes and, the first time an order is seen updated to Closed, builds a
 * transaction request from the order, its stored guest and its redeemed voucher, then posts it. A
 * failed post is serialized to JSON, encoded as UTF-8 and added to the queue storage. Because of
 * Distinct by order ID, each order is handled at most once for the lifetime of the subscription,
 * even if it is reopened and closed again. Every exception is logged and swallowed, so one bad
 * order does not end the subscription. Dispose ends it.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.VelreNex.PaymentProcessors;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    ///     Отправляет в сервис транзакцию закрытого заказа. Транзакция, которую не удалось
    ///     отправить, ставится в очередь, и её отправляет таймер очереди.
    /// </summary>
    public sealed class OrderStatusChangeNotifier : IDisposable
    {
        private readonly TallavanUploader uploader;
        private readonly IDisposable subscription;

        public OrderStatusChangeNotifier(TallavanUploader uploader)
        {
            this.uploader = uploader;
            // Distinct keeps every seen order ID in memory until the subscription is disposed.
            subscription = PluginContext.Notifications.OrderChanged
                .Where(e => e.EventType == EntityEventType.Updated && e.Entity.Status == OrderStatus.Closed)
                .Distinct(e => e.Entity.Id)
                .Subscribe(e => OrderClosed(e.Entity));
        }

        private void OrderClosed(IOrder order)
        {
            try
            {
                var client = PluginHelpers.TallavanStorage.GetClient(order.Id);
                // Only the first voucher with a RedemptionID goes into the request; other redeemed
                // vouchers of the order are not sent.
                var redeemed = PluginHelpers.TallavanStorage.GetAllVouchersInOrder(order.Id).FirstOrDefault(v => !string.IsNullOrEmpty(v.RedemptionID));
                var request = new ApiTransactionPostRequest
                {
                    OrderId = order.Id,
                    CtcId = client?.CustomerId ?? 0,
                    EarnPoints = client != null,
                    ReceiptCode = order.Number.ToString(),
                    OrderDate = order.OpenTime,
                    OpenDateTime = order.OpenTime,
                    CloseDateTime = DateTimeOffset.Now,
                    OrderStatusId = EnumOrderStatus.Completed,
                    OrderTypeId = PluginHelpers.OrderTypes.FirstOrDefault(t => t.Name == order.OrderType?.Name)?.Id ?? PluginHelpers.DefaultOrderTypes,
                    TableNumber = order.Tables.FirstOrDefault()?.Number.ToString(),
                    TotalAmount = order.ResultSum,
                    PaidAmount = order.Payments.Sum(p => p.Sum),
                    ApplyRedeeemVoucher = redeemed != null,
                    VoucherCode = redeemed?.Voucher
                };

                // Only product items that are not deleted are sent; items of any other kind are
                // skipped.
                foreach (var item in order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted))
                {
                    request.OrderItems.Add(new OrderItem
                    {
                        ItemId = item.Id,
                        ItemName = item.Product.Name,
                        ProductCode = item.Product.Number,
                        Quantity = item.Amount,
                        ItemPrice = item.Price,
                        TotalPrice = item.ResultSum
                    });
                }

                // Points payments are recognised by the points processor's active payment type;
                // when none is active the ID is null and no payment gets a reservation code.
                var pointsTypeId = TallavanPaymentProcessor.paymentType?.Id;
                foreach (var payment in order.Payments)
                {
                    request.PaymentItems.Add(new PaymentItem
                    {
                        PaymentDate = DateTimeOffset.Now,
                        PaymentMethodId = PluginHelpers.PaymentMethod.FirstOrDefault(t => t.Name == payment.Type.Name)?.Id ?? PluginHelpers.DefaultPaymentMethod,
                        AmountPaid = payment.Sum,
                        PaymentDesc = payment.Type.Name,
                        PointsReservationCode = payment.Type.Id == pointsTypeId ? client?.PointsReservationCode : null
                    });
                }

                // A true result means posted; false falls through to the queue.
                if (uploader.PostTransaction(request))
                {
                    PluginContext.Log.Info($"OrderStatusChangeNotifier :: Transaction of order #{order.Number} posted.");
                    return;
                }

                PluginHelpers.QueueStorage.AddToQueue(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));
                PluginContext.Log.Warn($"OrderStatusChangeNotifier :: Transaction of order #{order.Number} queued.");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("OrderStatusChangeNotifier.OrderClosed", e);
            }
        }

        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
