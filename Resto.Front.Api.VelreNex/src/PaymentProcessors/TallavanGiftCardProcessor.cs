/*
 * Runs the gift card payment type for the front. Pay asks for a card number, checks the balance,
 * withdraws the sum and stores per card the total taken in this order and the remaining balance.
 * Return and emergency cancel refund each stored card of the order by its stored total, whatever
 * sum the front passes in. Each card record is deleted after a successful refund, and the loop
 * stops at the first failure, leaving the remaining cards stored. The silent methods do nothing
 * and CanPaySilently returns false.
 */
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.VelreNex.Sql;

namespace Resto.Front.Api.VelreNex.PaymentProcessors
{
    /// <summary>
    ///     Оплата подарочной картой: сумма списывается с карты, при возврате или отмене
    ///     возвращается. Карты заказа и их остатки хранятся для печати в чеке.
    /// </summary>
    public sealed class TallavanGiftCardProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        /// <summary>
        /// PaymentSystemName returns this value.
        /// </summary>
        public static string name = "Tallavan Gift Card";

        private readonly TallavanUploader uploader;

        public TallavanGiftCardProcessor(TallavanUploader uploader)
        {
            this.uploader = uploader;
        }

        /// <summary>
        /// A null lifetime service keeps this remoted object alive for as long as the front holds a
        /// reference to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // A cancelled keyboard gives null, which ?. keeps null, so it fails the same check as
            // an empty entry.
            var number = viewManager.ShowKeyboard("Gift card number", "")?.Trim();
            if (string.IsNullOrEmpty(number))
                throw new PaymentActionFailedException("No gift card number.");

            var card = uploader.GetGiftCard(number);
            // Fails both on a missing reply and on a reply with Response false.
            if (card == null || !card.Response)
                throw new PaymentActionFailedException($"Gift card {number} not found. {card?.Error}");
            // A balance equal to the sum is accepted; for example, a balance of 40 with a sum of
            // 50 throws before anything is withdrawn.
            if (card.CashBalance < sum)
                throw new PaymentActionFailedException($"Not enough on gift card {number}: {card.CashBalance:0.00}.");

            // The request carries the order ID, card number and sum; after this point the money
            // has been taken from the card.
            var withdraw = uploader.GiftCardWithdraw(new ApiGiftCardWithdrawRequest(order.Id, number, sum));
            if (withdraw == null || !withdraw.Response)
                throw new PaymentActionFailedException($"Gift card {number} was not charged. {withdraw?.Error}");

            // Paying twice with the same card adds up: 30 and then 20 store a total of 50, so a
            // later refund returns 50.
            var paid = PluginHelpers.TallavanStorage.GetGiftCardsInOrder(order.Id).Find(g => g.GiftCard == number)?.Sum ?? 0m;
            // The stored balance comes from the withdraw reply, not from the earlier lookup.
            PluginHelpers.TallavanStorage.SaveGiftCard(new GiftCards { OrderId = order.Id, GiftCard = number, Sum = paid + sum, Balance = withdraw.RemainingBalance });
            PluginContext.Log.Info($"TallavanGiftCardProcessor.Pay :: {sum} charged to gift card {number} in order #{order.Number}.");
        }

        /// <summary>
        /// The sum is not used; the refund is driven by the stored totals.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Refund(orderId);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Refund(orderId);
        }

        /// <summary>
        ///     Возвращает на каждую карту заказа списанную с неё сумму.
        /// </summary>
        private void Refund(Guid? orderId)
        {
            // Nothing is refunded without an order ID.
            if (orderId == null) return;
            foreach (var giftCard in PluginHelpers.TallavanStorage.GetGiftCardsInOrder(orderId.Value))
            {
                var response = uploader.GiftCardRefund(new ApiGiftCardRefundRequest(orderId.Value, giftCard.GiftCard, giftCard.Sum));
                if (response == null || !response.Response)
                    throw new PaymentActionFailedException($"Gift card {giftCard.GiftCard} was not refunded. {response?.Error}");
                // A card record is removed only after its refund succeeds, so a failed card stays
                // stored for another attempt.
                PluginHelpers.TallavanStorage.DeleteGiftCardFromOrder(orderId.Value, giftCard.GiftCard);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Card totals are stored per order, so a return without one is refused.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException("Gift card payments can be returned only with the order.");
        }

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returning false means silent payment through this type is never offered.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public string PaymentSystemKey
        {
            get { return "TallavanGiftCard"; }
        }

        public string PaymentSystemName
        {
            get { return name; }
        }
    }
}
