/*
 * Implements the cloud loyalty payment flow for an order: binding a client, recording a purchase,
 * confirming it, refunding it and applying bonuses and discounts from a dialog. CollectData asks
 * for a client through TorvazaHelper.FindClient when Storage holds none for the order. Pay sends a
 * purchase built from that stored data to CloudApi and records the response. When the payment
 * covers the whole order it confirms the ticket and marks the order processed. ReturnPayment
 * refunds remotely only for processed orders and clears local data on success. Storage, keyed by
 * order id, is the state every handler shares, and most failures are logged and rethrown as
 * PaymentActionFailedException.
 */
using Resto.Front.Api.GarvaVex.Helpers;
using Resto.Front.Api.GarvaVex.Logger;
using Resto.Front.Api.GarvaVex.Properties;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Resto.Front.Api.GarvaVex
{
    public static class CloudPayments
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CloudPayments));

        /// <summary>
        /// Looked up again on every access as the first active payment type for the "GarvaVexBonus"
        /// key, so it is null when none is active; Pay and OnPaymentAdded read its Id or pass it on
        /// without a null check.
        /// </summary>
        public static IPaymentType Bonus => PluginContext.Operations.GetActivePaymentTypes("GarvaVexBonus").FirstOrDefault();

        /// <summary>
        /// Matched by exact name against the configured discount setting on each access;
        /// FirstOrDefault gives null when no discount type has that name.
        /// </summary>
        public static IDiscountType Discount => PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == Settings.Default.discount);

        /// <summary>
        /// Resolved the same way as Bonus, from the "GarvaVexPromocode" key, returning null when no
        /// such type is active.
        /// </summary>
        public static IPaymentType Promocode => PluginContext.Operations.GetActivePaymentTypes("GarvaVexPromocode").FirstOrDefault();

        /// <summary>
        /// Makes sure client data exists for the order before payment; page 1 is skipped entirely,
        /// and any other page with no stored data or no client opens the client search.
        /// </summary>
        public static void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, int page)
        {
            try
            {
                if (page == 1)
                    return;

                var data = Storage.GetData(orderId);
                if (data == null || data.client == null)
                {
                    // FindClient shows a view, so it runs through the UI dispatcher; Invoke blocks
                    // until it finishes, so the captured data variable is already assigned when
                    // the check below runs.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        data = TorvazaHelper.FindClient(PluginContext.Operations.GetOrderById(orderId), "Поиск и выдача карты", viewManager, true, null);
                    });

                    // Only a null result cancels; data returned with a null client passes without
                    // an exception.
                    if (data == null)
                        throw new PaymentActionFailedException("Операция отменена");
                }
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.SignedError("PaymentActionFailed", ex, nameof(CollectData));
                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex, nameof(CollectData));
                // Any other failure is wrapped so the host always sees a
                // PaymentActionFailedException, with the original message kept.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Registers the purchase with CloudApi and stores the response; the stored paid flag makes
        /// a later call for the same order return early, before any request is sent.
        /// </summary>
        public static void Pay(decimal sum, Guid? orderId, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                _logger.SignedInfo($"Order '{orderId}', sum: {sum}", nameof(Pay));
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                var data = Storage.GetData(orderId.Value);
                // Stored data comes from the client binding step; without it there is no card or
                // promocode to send.
                if (data == null)
                {
                    throw new PaymentActionFailedException("Для того, чтобы применить бонусную карту к чеку необходимо повторно авторизовать клиента");
                }

                _logger.SignedInfo("SetInfoFoReports: " + data.client?.card + ":TORVAZA", nameof(Pay));
                // The card is attached to the payment for reports before the paid check, so it is
                // set on repeated calls too.
                if (data.client?.card != null)
                    context.SetInfoForReports(data.client?.card, "TORVAZA");
                if (data.paid == true)
                    return;

                bool need_repeat = false;
                // Rows are built once, so each retry of the loop sends the same item list.
                var rows = TorvazaHelper.GetRows(order, order.Items);
                do
                {
                    need_repeat = false;
                    // The cashier falls back to the waiter and then to "1" when neither is set.
                    // applyBonuses sums every bonus payment item and truncates the total, so items
                    // of 150.70 and 50 give 200. executedAt is local time with its UTC offset.
                    PurchaseRequest purchaseRequest = new PurchaseRequest
                    {
                        txid = order.Id.ToString(),
                        calculationQuery = new CalculationQuery
                        {
                            cashier = new Cashier
                            {
                                code = order.Cashier?.Id.ToString() ?? order.Waiter?.Id.ToString() ?? "1",
                                name = order.Cashier?.Name.ToString() ?? order.Waiter?.Name.ToString() ?? "1",
                            },
                            shop = new Shop
                            {
                                code = Settings.Default.shop_code,
                                name = Settings.Default.shop_name,
                            },
                            client = (data.client != null) ? new Client
                            {
                                card = data.client.cardString,
                                phoneNumber = data.client.phoneNumber,
                            } : null,
                            rows = rows,
                            applyBonuses = (int)order.Payments.Where((IPaymentItem a) => a.Type.Id == Bonus.Id).Sum((IPaymentItem a) => a.Sum),
                            promocode = data.promocode,
                            executedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")
                        }
                    };
                    // A null response is treated as a connection failure, not as an API error.
                    var response = CloudApi.SetPurchase(purchaseRequest);
                    if (response == null)
                    {
                        // When ShowMessage returns true, the local data is dropped and the payment
                        // fails, so the cashier must bind the client again. Otherwise the loop
                        // sends the same request again.
                        if (MessageHelper.ShowMessage("Нестабильное интернет-соединение", "Продолжить без списания Бонусов и внешних скидок?", "Да", "Попробовать еще раз"))
                        {
                            Storage.RemoveData(orderId.Value);
                            Storage.Save();
                            throw new PaymentActionFailedException("Для того, чтобы применить бонусную карту к чеку необходимо повторно авторизовать клиента");
                        }
                        need_repeat = true;
                    }
                    else
                    {
                        if (response.errorCode != null)
                        {
                            // Error code 17 ends the call without storing the purchase or setting
                            // paid, so a later call for the order sends the request again.
                            if (response.errorCode == 17)
                                return;

                            throw new PaymentActionFailedException(response.hint ?? response.description);
                        }

                        // Stores the response, the promocode and the same truncated bonus total
                        // that was sent as applyBonuses.
                        Storage.SetPurchase(order.Id, response, data.promocode, (int)order.Payments.Where((IPaymentItem a) => a.Type.Id == Bonus.Id).Sum((IPaymentItem a) => a.Sum));
                        // Paid is set before confirmation, so even when confirmation is skipped or
                        // fails, later Pay calls return early at the paid check.
                        Storage.SetPaid(order.Id);

                        // The ticket is confirmed only when this payment equals the order's total.
                        // For a total of 1000, a payment of 1000 confirms it and a partial 400
                        // does not, so the order stays unprocessed.
                        if (sum == order.ResultSum)
                        {
                            var complete_response = CloudApi.ConfirmTicket(response.ticket, data.orderId.ToString());
                            // A confirmation error leaves processed unset without throwing, so
                            // ReturnPayment will later treat the order as never processed.
                            if (complete_response.errorCode == null)
                            {
                                // Read again because SetPurchase changed the stored purchase that
                                // the notification reports; null parts of the chain show as empty
                                // text.
                                data = Storage.GetData(order.Id);
                                PluginContext.Operations.AddNotificationMessage("Карта лояльности / Будет начислено " + (data?.purchase?.calculationResult?.bonuses?.collected.ToString()) + ", списано: " + (data?.purchase?.calculationResult?.bonuses?.applied.ToString()) + " (Доступно для списания " + (data?.purchase?.clientBonuses?.available.ToString()) + ")", "GarvaVex", Settings.Default.notification_timeout);
                                // Processed and the sent rows are what ReturnPayment needs later
                                // to refund the order remotely.
                                Storage.SetProcessed(data.orderId, true, rows);
                            }
                        }
                    }
                }
                while (need_repeat);
            }
            catch (PaymentActionFailedException ex)
            {
                // Any failure drops the order's local data, so the next attempt must start from
                // client binding.
                Storage.RemoveData(orderId.Value);
                _logger.SignedError($"Payment action failed. Order '{orderId}'", ex, nameof(Pay));
                throw;
            }
            catch (Exception ex)
            {
                Storage.RemoveData(orderId.Value);
                _logger.SignedError($"Error on pay payment. Order '{orderId}'", ex, nameof(Pay));
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// An emergency cancel follows exactly the same path as a normal return.
        /// </summary>
        public static void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public static void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                _logger.SignedInfo($"Order '{orderId}'", nameof(ReturnPayment));
                var data = Storage.GetData(orderId.Value);
                // If the purchase was never confirmed, or its data is gone, there is nothing to
                // refund remotely, so only the local data is cleared.
                if (data?.processed == null || !data.processed.Value)
                {
                    Storage.RemoveData(orderId.Value);
                    _logger.SignedInfo("Data is not processed", nameof(ReturnPayment));
                    return;
                }

                // Refund items come from the rows stored at confirmation, not from the current
                // order. The refund amount is truncated, so 499.99 becomes 499.
                var return_response = CloudApi.Return(new ReturnRequest
                {
                    transaction = new Transaction
                    {
                        id = transactionId.ToString(),
                        executedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                        purchaseId = orderId.Value.ToString(),
                        shopCode = Settings.Default.shop_code,
                        shopName = Settings.Default.shop_name,
                        items = data.rows.Select((Row a) => new Item
                        {
                            sku = a.product.sku,
                            itemCount = a.qty,
                            itemTitle = a.product.title,
                            price = a.product.blackPrice,
                        }).ToList(),
                        refundAmount = (int)sum,
                    }
                });
                // A positive confirmed refund is success; only this path removes the local data
                // after a remote refund.
                if (return_response != null && return_response.Confirmation != null && return_response.Confirmation.refundAmount > 0)
                {
                    Storage.RemoveData(orderId.Value);
                    return;
                }
                // Error codes 17 and 13 end the return quietly, leaving the stored data in place.
                if (return_response.errorCode != null)
                {
                    if (return_response.errorCode == 17)
                        return;
                }
                if (return_response.errorCode != null)
                {
                    if (return_response.errorCode == 13)
                    {
                        return;
                    }
                }
                // Every other outcome fails, preferring the hint, then the description, then a
                // fixed message.
                throw new PaymentActionFailedException(return_response.hint ?? return_response.description ?? "Ошибка при возврате");
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.SignedError($"Return payment action failed. Order '{orderId}'", ex, nameof(ReturnPayment));
                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on return payment. Order '{orderId}'", ex, nameof(ReturnPayment));
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// min and max are not passed on; the discount is applied per item through
        /// GarvaVexPlugin.SetDiscount.
        /// </summary>
        public static void AddDiscountTypeToOrder(Data.Orders.IDiscountType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, List<(Guid, decimal)> itemsIdWithSum)
        {
            GarvaVexPlugin.SetDiscount(type, sum, orderId, operations, itemsIdWithSum);
        }

        /// <summary>
        /// Sets the order's payment item of the given type to sum. Zero deletes an existing item, a
        /// non-zero sum changes an existing item or adds a new one, and zero with no item does
        /// nothing. Errors are logged and not rethrown, so callers cannot tell whether the change
        /// was made.
        /// </summary>
        public static void AddPaymentTypeToOrder(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            if (type == null)
            {
                _logger.SignedInfo($"Order '{orderId}'. Type is null", nameof(AddPaymentTypeToOrder));
                return;
            }
            try
            {
                _logger.SignedInfo($"Type {type?.Name} order {orderId} sum {sum} min {min} max {max}", nameof(AddPaymentTypeToOrder));
                var order = PluginContext.Operations.GetOrderById(orderId);

                // A null result means the order has no payment item of this type yet.
                var item = GarvaVexPlugin.FoundPaymentTypeInOrder(type, order);
                if (item != null)
                {
                    if (sum == decimal.Zero)
                    {
                        _logger.SignedInfo("Delete type " + item.Type.Name, nameof(AddPaymentTypeToOrder));
                        var deleteSession = operations.CreateEditSession();
                        deleteSession.DeletePaymentItem(item, order);
                        // Each change is submitted in its own edit session, with credentials from
                        // AuthenticateByPin.
                        operations.SubmitChanges(deleteSession, operations.AuthenticateByPin("00000000"));
                    }
                    else
                    {
                        _logger.SignedInfo($"Change type {item.Type.Name} sum to {sum}", nameof(AddPaymentTypeToOrder));
                        var changeSumSession = operations.CreateEditSession();
                        changeSumSession.ChangePaymentItemSum(sum, min, max, item, order);
                        operations.SubmitChanges(changeSumSession, operations.AuthenticateByPin("00000000"));
                    }
                }
                else if (sum != decimal.Zero)
                {
                    _logger.SignedInfo($"Add type {type.Name} sum {sum}", nameof(AddPaymentTypeToOrder));
                    var addSession = operations.CreateEditSession();
                    // The new stub is given its min and max bounds in the same session before it
                    // is submitted, so both changes are committed together.
                    INewPaymentItemStub new_item = addSession.AddPaymentItem(sum, null, type, order, null);
                    addSession.ChangePaymentItemSum(sum, min, max, new_item, order);
                    operations.SubmitChanges(addSession, operations.AuthenticateByPin("00000000"));
                }
                else
                {
                    _logger.SignedInfo("Sum is 0", nameof(AddPaymentTypeToOrder));
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on add payment type. Order '{orderId}'", ex, nameof(AddPaymentTypeToOrder));
            }
        }

        /// <summary>
        /// Lets the cashier choose bonuses through BonusWindow, then applies the resulting
        /// purchase's payment types and discounts. tab picks the window's starting tab. Any error
        /// removes the Bonus payment and the discount and closes the window.
        /// </summary>
        public static void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, int tab)
        {
            _logger.SignedInfo($"Order '{order.Id}'", nameof(OnPaymentAdded));
            PurchaseResponse response = null;
            string error_message = null;
            BonusWindow window = null;
            int sum = 0;
            try
            {
                var data = Storage.GetData(order.Id);
                if (data == null)
                {
                    throw new PaymentActionFailedException("Требуется повторная привязка карты");
                }

                response = data?.purchase;
                // The dialog opens only while the stored bonus is zero; otherwise the stored
                // purchase is applied directly.
                if (data.bonus == 0)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        bool need_repeat = false;
                        do
                        {
                            need_repeat = false;
                            window = new BonusWindow(data, tab, order.Id, viewManager);
                            try
                            {
                                _logger.SignedInfo("Opening dialog", nameof(OnPaymentAdded));
                                window.ShowDialog();
                                // Search reopens the client lookup and then shows a new window. It
                                // starts on tab 0 when a client is found and on tab 1 when none
                                // is.
                                if (window.Search)
                                {
                                    need_repeat = true;
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        data = TorvazaHelper.FindClient(PluginContext.Operations.GetOrderById(order.Id), "Поиск и выдача карты", viewManager, true, null);
                                        if (data != null && data.client != null)
                                        {
                                            tab = 0;
                                            return;
                                        }

                                        tab = 1;
                                    });
                                }
                            }
                            catch (InvalidOperationException)
                            {
                            }
                            catch (Exception ex)
                            {
                                _logger.SignedError("Error", ex, nameof(OnPaymentAdded));
                                need_repeat = true;
                            }
                        }
                        while (need_repeat);
                        // Empty card text counts as 0; non-numeric text makes int.Parse throw, and
                        // that is handled by the outer catch.
                        string text = window.Card.Text;
                        if (string.IsNullOrEmpty(text))
                        {
                            text = "0";
                        }
                        // The window's response wins over the stored purchase.
                        response = window?.Response ?? data?.purchase;
                        error_message = window.ErrorMessage;
                        sum = int.Parse(text);
                    });
                }

                // With no response and no error, the payment just added is removed by setting its
                // sum to zero.
                if (response == null && string.IsNullOrEmpty(error_message))
                {
                    AddPaymentTypeToOrder(paymentItem.Type, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService);
                }
                else
                {
                    if (response == null)
                    {
                        throw new PaymentActionFailedException(error_message ?? "Операция отменена");
                    }
                    // The rows built here are passed with the response to
                    // TorvazaHelper.AddPaymentTypesToOrder, which applies its results to the
                    // order.
                    var rows = TorvazaHelper.GetRows(order, order.Items, true);
                    TorvazaHelper.AddPaymentTypesToOrder(response, rows, operationService, order.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on handle OnPaymentAdded. Order '{order.Id}'", ex, nameof(OnPaymentAdded));
                PluginContext.Operations.AddErrorMessage(ex.Message, "GarvaVex");
                // Both the bonus payment and the discount are reset to zero, so the order keeps no
                // partial loyalty changes.
                AddPaymentTypeToOrder(Bonus, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService);
                AddDiscountTypeToOrder(Discount, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService, new List<(Guid, decimal)>());
                // Closing the window must happen on the UI thread, so it goes through the
                // dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    window?.Close();
                    window = null;
                });
            }
        }

        /// <summary>
        /// Runs the same dialog flow starting on tab 0 and returns false every time, whatever the
        /// dialog's outcome.
        /// </summary>
        public static bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.SignedInfo($"Order '{order?.Id}'", nameof(OnPreliminaryPaymentEditing));
            OnPaymentAdded(order, paymentItem, cashier, operationService, printer, viewManager, context, 0);
            return false;
        }
    }
}
