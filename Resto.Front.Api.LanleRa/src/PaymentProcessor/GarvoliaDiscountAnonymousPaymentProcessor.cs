/*
 * Registers a payment type under a fixed key and name that cannot be used for paying. CollectData
 * always throws a payment error, so collecting data for it never succeeds, and every other hook
 * keeps the no-op default from the base class.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Resto.Front.Api.LanleRa.PaymentProcessor
{
	[Serializable]
    internal sealed class GarvoliaDiscountAnonymousPaymentProcessor : PaymentProcessorBase
    {
        public const string SystemKey = "Garvolia Discount Anonymous";
		private const string paymentSystemName = "Garvolia Discount Anonymous";

		public override string PaymentSystemKey => SystemKey;
		public override string PaymentSystemName => paymentSystemName;

		public override void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // The message is shown as the reason the payment type was refused.
            throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("This payment type cannot be used");
        }
	}
}
