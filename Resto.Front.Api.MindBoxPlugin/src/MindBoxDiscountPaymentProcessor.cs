/*
 * Implements a payment processor that cashiers cannot add by hand, whose payment step resets the
 * order's stored withdrawal state and hands the order to Helper. Pay and PaySilently both read the
 * order's record from Storage. Unless the order already carries a bonus-type payment, they clear
 * the withdrawal flag and amount, save, rebuild the precheque and call Helper.Payment. Emergency
 * cancel clears the flag, rolls back through Helper and rebuilds the precheque. Order-based
 * returns go to Helper.ReturnPayment.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.MindBoxPlugin
{
    sealed class MindBoxDiscountPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Key and display name are the same literal.
        /// </summary>
        public string PaymentSystemKey => "MindBoxDiscount";
        public string PaymentSystemName => "MindBoxDiscount";

        /// <summary>
        /// Returning true for any sum and order lets the front take the silent path, PaySilently,
        /// without showing UI.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Throwing here blocks manual entry; the message says the payment cannot be added
            // manually.
            throw new PaymentActionFailedException("Нельзя добавлять вручную");
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Both handlers log first. A PaymentActionFailedException is rethrown unchanged, and
            // any other exception is wrapped in one carrying its message, so callers only see that
            // type.
            try
            {
                var data = Storage.GetData(orderId.Value);
                // The flag is cleared on the stored record before the rollback, so the precheque
                // rebuilt afterwards no longer shows a withdrawal.
                data.withdraw = false;
                Helper.Rollback(orderId.Value);
                Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId.Value), false);
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.ToString());
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }




        /// <summary>
        /// The silent emergency cancel does nothing: no rollback and no precheque update.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = Storage.GetData(order.Id);
            // If any payment on the order has the plugin's bonus type, the method returns at once,
            // and storage, precheque and Helper.Payment are left untouched.
            if (order.Payments.Any(a => a.Type.Id == MindBoxPlugin.BonusType.Id))
                return;
            // Withdrawal flag and amount are zeroed and saved before the precheque rebuild and
            // Helper.Payment, which receives null as its second argument.
            data.withdraw = false;
            data.withdrawamount = 0;
            Storage.Save(order.Id);
            Helper.UpdatePrecheque(data, order, false);
            Helper.Payment(order, null);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            var data = Storage.GetData(order.Id);
            // Same bonus-type check and steps as Pay, minus the view manager; the precheque gets
            // the record read again from Storage.
            if (order.Payments.Any(a => a.Type.Id == MindBoxPlugin.BonusType.Id))
                return;
            data.withdraw = false;
            data.withdrawamount = 0;
            Storage.Save(order.Id);
            Helper.UpdatePrecheque(Storage.GetData(order.Id), order, false);
            Helper.Payment(order, null);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The refund is delegated to Helper using only the order id; sum and transaction are
            // not passed.
            Helper.ReturnPayment(orderId.Value);
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            Helper.ReturnPayment(orderId.Value);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            // A return not tied to an order is rejected with NotSupportedException.
            throw new NotSupportedException();
        }

      
    }
}
