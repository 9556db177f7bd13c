/*
 * Defines a payment type with a fixed key and display name that cannot be used to collect payment
 * data, because CollectData throws on every call. The pay, silent pay, return, cancel and
 * notification members have empty bodies and do nothing. The only members that return values
 * ignore their arguments: preliminary editing answers false and silent payment answers true. The
 * class holds no fields besides two constants, so calls share no state and can come in any order.
 */
using System;

using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// Serializable allows the runtime to serialize instances, and with only constants there is no
    /// instance data to carry.
    /// </summary>
    [Serializable]
    internal sealed class GarvoliaDiscountAnonymousPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Key and name hold identical text, so changing one without the other makes
        /// PaymentSystemKey and PaymentSystemName differ.
        /// </summary>
        private const string paymentSystemKey = "Garvolia Discount Anonymous";
        private const string paymentSystemName = "Garvolia Discount Anonymous";

        #region IPaymentProcessor Members


        /// <summary>
        /// Throws before reading any argument, so selecting this type never gathers data for an
        /// order.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new PaymentActionFailedException("This payment type cannot be used", false);
        }

        /// <summary>
        /// Does nothing for any sum or order, including zero or negative sums, so nothing is
        /// recorded or printed.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }


        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
          
        }

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// Returns false whatever order or payment item is passed in.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Reports true for every sum, payment type and order id, a null order id included, without
        /// consulting the context.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Silent payment, silent return and silent cancel are empty, so a silent payment that
        /// CanPaySilently accepts leaves no side effects in this class.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }


        #endregion

    }
}
