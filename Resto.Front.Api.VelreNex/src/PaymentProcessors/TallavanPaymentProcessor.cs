/*
 * Runs the points payment type for the front. Pay needs a guest checked in to the order. It
 * reserves points for the payment sum and saves the reservation code on the stored client record.
 * OrderStatusChangeNotifier sends that code with the points payment when the order closes, and it
 * uses the static paymentType to tell which payments are points. Return and emergency cancel
 * cancel the stored reservation and clear the code. The silent methods do nothing.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.VelreNex.PaymentProcessors
{
    /// <summary>
    ///     Оплата баллами гостя заказа: баллы резервируются на сумму оплаты, при возврате или отмене
    ///     резерв снимается. Списываются они транзакцией закрытого заказа.
    /// </summary>
    public sealed class TallavanPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        /// <summary>
        /// PaymentSystemName returns this value.
        /// </summary>
        public static string name = "Tallavan Points";

        /// <summary>
        /// Set by the constructor, so the last constructed processor wins; paymentType depends on
        /// it being set.
        /// </summary>
        private static TallavanPaymentProcessor instance;

        private readonly TallavanUploader uploader;

        public TallavanPaymentProcessor(TallavanUploader uploader)
        {
            this.uploader = uploader;
            instance = this;
        }

        public static IPaymentType paymentType
        {
            get { return PluginContext.Operations.GetActivePaymentTypes(instance).FirstOrDefault(); }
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
            var client = MenuHelper.GetClientFromOrder(order);
            if (client == null)
                throw new PaymentActionFailedException("No guest is checked in to the order.");

            // The uploader returns the reservation code together with an error text for the
            // failure message.
            var (reservationCode, error) = uploader.PostApiLoyaltyReservePointsByAmount(client.CustomerId, sum, order);
            // A null code and a code of 0 or below are both treated as failure, so for example a
            // reply with code 0 throws.
            if (reservationCode.GetValueOrDefault() <= 0)
                throw new PaymentActionFailedException("Points were not reserved. " + error);

            // Replaces any earlier code, so a second points payment on the same order leaves only
            // the latest code stored.
            client.PointsReservationCode = reservationCode;
            PluginHelpers.TallavanStorage.SaveClient(client);
            PluginContext.Log.Info($"TallavanPaymentProcessor.Pay :: Points reserved for {sum} in order #{order.Number}, code {reservationCode}.");
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            CancelReservation(orderId);
        }

        /// <summary>
        /// The sum is not used; the whole stored reservation is cancelled.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            CancelReservation(orderId);
        }

        private void CancelReservation(Guid? orderId)
        {
            var client = orderId == null ? null : PluginHelpers.TallavanStorage.GetClient(orderId.Value);
            // With no order ID, no stored guest or no stored code, there is nothing to cancel.
            if (client?.PointsReservationCode == null) return;

            if (!uploader.LoyaltyCancelReservePoints(client.PointsReservationCode.Value))
                throw new PaymentActionFailedException("Points reservation was not cancelled.");

            // The code is cleared only after the service confirms the cancellation, so a failed
            // cancel keeps it for another attempt.
            client.PointsReservationCode = null;
            PluginHelpers.TallavanStorage.SaveClient(client);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// The reservation is kept on the order's client record, so a return without an order is
        /// refused.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException("Points can be returned only with the order.");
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
            get { return "TallavanPoints"; }
        }

        public string PaymentSystemName
        {
            get { return name; }
        }
    }
}
