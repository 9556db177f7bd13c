/*
 * Shared base for the plugin's payment types. It implements the front API payment interface with
 * empty defaults, so a subclass overrides only the hooks it needs plus its key and name. Because
 * it is also a hosted service, starting it registers the payment system with the front operations
 * and stopping it releases that registration, so Start must run before the type is usable.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Orders;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.PaymentProcessor
{
	[Serializable]
    internal abstract class PaymentProcessorBase : IPaymentProcessor, IHostedService
    {
		/// <summary>
		/// Holds the registration handle returned at start; it stays null until StartAsync runs.
		/// </summary>
		private IDisposable _registration;

		public abstract string PaymentSystemKey { get; }
		public abstract string PaymentSystemName { get; }

		/// <summary>
		/// Registration is synchronous, so the method returns an already completed task.
		/// </summary>
		public Task StartAsync(CancellationToken cancellationToken) {
			_registration = PluginContext.Operations.RegisterPaymentSystem(this);
			return Task.CompletedTask;
		}

		/// <summary>
		/// The null check lets Stop run safely even when Start never ran.
		/// </summary>
		public Task StopAsync(CancellationToken cancellationToken) {
			_registration?.Dispose();
			return Task.CompletedTask;
		}


		/// <summary>
		/// Default hooks do nothing, so payments and returns succeed silently unless a subclass
		/// overrides them.
		/// </summary>
		public virtual void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }
		public virtual void Pay(decimal sum, IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
		}
        public virtual void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }
        public virtual void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }
		public virtual void OnPaymentAdded(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context) {}
        /// <summary>
        /// Returns false by default for preliminary payment editing.
        /// </summary>
        public virtual bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }
		public virtual void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
		}
		/// <summary>
		/// Silent payment is allowed by default for any sum and order.
		/// </summary>
		public virtual bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
		{
			return true;
		}
		public virtual void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
		{
		}
		public virtual void PaySilently(decimal sum, IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
		}
		public virtual void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
		}
		/// <summary>
		/// Deleting a payment needs no extra work unless a subclass overrides this hook.
		/// </summary>
		public virtual void OnPaymentDeleting(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context) { }
	}
}
