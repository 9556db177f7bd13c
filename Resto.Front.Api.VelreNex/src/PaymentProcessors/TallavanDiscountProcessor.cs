/*
 * Runs the voucher payment type for the front. Pay confirms each redeemed voucher of the order,
 * meaning those with a RedemptionID. The first failed confirmation throws
 * PaymentActionFailedException and stops the payment, while vouchers confirmed before it stay
 * confirmed. Return and emergency cancel revert each redeemed voucher and delete it from storage,
 * stopping at the first failure. The silent methods do nothing and CanPaySilently returns false.
 * The static paymentType gives the active front payment type bound to the last constructed
 * instance.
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
    ///     Оплата ваучерами заказа. Позицию оплаты добавляет сам плагин (RecalculateVoucherSum);
    ///     оплата подтверждает погашение ваучеров, возврат и отмена его откатывают.
    /// </summary>
    public sealed class TallavanDiscountProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        /// <summary>
        /// PaymentSystemName returns this value.
        /// </summary>
        public static string name = "Tallavan Vouchers";

        /// <summary>
        /// Set by the constructor, so the last constructed processor wins; before any construction
        /// it is null.
        /// </summary>
        private static TallavanDiscountProcessor instance;

        private readonly TallavanUploader uploader;

        public TallavanDiscountProcessor(TallavanUploader uploader)
        {
            this.uploader = uploader;
            instance = this;
        }

        public static IPaymentType paymentType
        {
            // Takes the first active payment type, or null when none is active.
            get { return PluginContext.Operations.GetActivePaymentTypes(instance).FirstOrDefault(); }
        }

        public override object InitializeLifetimeService()
        {
            // A null lifetime service keeps this remoted object alive for as long as the front
            // holds a reference to it.
            return null;
        }

        /// <summary>
        /// No extra input is collected before Pay.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Vouchers without a RedemptionID, meaning those added outside the payment screen, are
            // not confirmed here.
            foreach (var voucher in PluginHelpers.TallavanStorage.GetAllVouchersInOrder(order.Id).Where(v => !string.IsNullOrEmpty(v.RedemptionID)))
            {
                var response = uploader.BasketConfirmRedeemBenefit(voucher.RedemptionID);
                if (response == null || !response.Response)
                    throw new PaymentActionFailedException($"Voucher {voucher.Voucher} was not confirmed. {response?.Error?.FirstOrDefault()}");
                PluginContext.Log.Info($"TallavanDiscountProcessor.Pay :: Voucher {voucher.Voucher} confirmed in order #{order.Number}.");
            }
        }

        /// <summary>
        /// The sum is not used; every redeemed voucher of the order is reverted.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            RevertVouchers(orderId);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            RevertVouchers(orderId);
        }

        /// <summary>
        ///     Откатывает погашение ваучеров заказа; откаченные ваучеры убираются из заказа.
        /// </summary>
        private void RevertVouchers(Guid? orderId)
        {
            // Nothing is reverted without an order ID.
            if (orderId == null) return;
            foreach (var voucher in PluginHelpers.TallavanStorage.GetAllVouchersInOrder(orderId.Value).Where(v => !string.IsNullOrEmpty(v.RedemptionID)))
            {
                var response = uploader.RevertBasketBenefitRedemption(voucher.RedemptionID);
                if (response == null || !response.Response)
                    throw new PaymentActionFailedException($"Voucher {voucher.Voucher} was not reverted. {response?.Error?.FirstOrDefault()}");
                // A voucher is deleted only after its revert succeeds, so the ones that failed
                // stay stored with their RedemptionID.
                PluginHelpers.TallavanStorage.DeleteVoucher(orderId.Value, voucher.Voucher);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns false, so the plugin takes no action when a preliminary payment is edited.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Vouchers are tied to an order, so a return without one is refused.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException("Vouchers can be returned only with the order.");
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
            get { return "TallavanVouchers"; }
        }

        public string PaymentSystemName
        {
            get { return name; }
        }
    }
}
