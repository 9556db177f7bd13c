/*
 * Registers the discount payment type under a fixed key and name. Its only behaviour is to refuse
 * data collection, so it works as a named payment system and not as a way to pay. The other hooks
 * keep the no-op defaults of the base class.
 */
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Storages;
using System;

namespace Resto.Front.Api.LanleRa.PaymentProcessor
{
	[Serializable]
    internal sealed class GarvoliaDiscountPaymentProcessor : PaymentProcessorBase
    {
        public const string SystemKey = "Garvolia Discount";
		private const string SystemName = "Garvolia Discount";

		public override string PaymentSystemKey => SystemKey;
		public override string PaymentSystemName => SystemName;

		public override void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Always thrown, whatever the order or cashier, so no payment of this type gets past
            // data collection.
            throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("This payment type cannot be used");
		}
	}
}
