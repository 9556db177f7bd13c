/*
 * Bonus payment type for orders. When a payment is added, it shows a payment screen and then
 * either removes the payment item or sets the item's sum from the bonus payments the screen
 * returns. Client data comes from the storage service, and when none is stored CollectData looks
 * the client up. Order changes are authorized with the default PIN. Deleting the payment cancels
 * the order's bonuses, and any failure while adding shows an error and removes the item.
 */
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Resto.Front.Api.LanleRa.PaymentProcessor
{
	[Serializable]
    internal sealed class GarvoliaBonusPaymentProcessor : PaymentProcessorBase
    {
        public const string SystemKey = "Garvolia Bonus";
		private const string paymentSystemName = "Garvolia Bonus";

		private readonly ISettingsService _settings;
		private readonly IStorageService _storage;
		private readonly IBonusPaymentService _bonusPayment;
		private readonly IGarvoliaOperationsService _garvoliaOps;
		private readonly ISubmitPurchaseService _submitPurchase;

		/// <summary>
		/// All five services are injected; the processor passes settings, storage, bonus payment
		/// and operations on to each PaymentScreen it opens.
		/// </summary>
		public GarvoliaBonusPaymentProcessor(ISettingsService settings, IStorageService storage, IBonusPaymentService bonusPayment, IGarvoliaOperationsService garvoliaOps, ISubmitPurchaseService submitPurchase)
        {
			_settings = settings;
			_storage = storage;
			_bonusPayment = bonusPayment;
			_garvoliaOps = garvoliaOps;
			_submitPurchase = submitPurchase;

		}

		public override string PaymentSystemKey => SystemKey;
		public override string PaymentSystemName => paymentSystemName;

		/// <summary>
		/// Stored data counts only when it has at least one client; otherwise the client is looked
		/// up for the current order.
		/// </summary>
		public override void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            PluginLog.StartMethod(PluginContext.Log);

			var data = _storage.GetData(orderId);
			if (data == null || data.clients == null || data.clients.Count == 0) {
				data = _garvoliaOps.FindClient(PluginContext.Operations.GetOrderById(orderId));
			}
			// A null result here means no client data was found, and throwing
			// PaymentActionFailedException stops the payment.
			if (data == null) {
				throw new PaymentActionFailedException("Operation canceled");
			}

			PluginLog.FinishMethod(PluginContext.Log);
        }

		public override void Pay(decimal sum, IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context) {
			PluginLog.StartMethod(PluginContext.Log);
			try {
				PluginLog.DebugInfo(PluginContext.Log, nameof(Pay));
				var data = _storage.GetData(order.Id);
			} catch (PaymentActionFailedException ex) {
				PluginLog.DebugError(PluginContext.Log, ex);
				throw;
			} catch (Exception ex) {
				PluginLog.DebugError(PluginContext.Log, ex);
				throw new PaymentActionFailedException(ex.Message);
			}
			PluginLog.FinishMethod(PluginContext.Log);
		}


		/// <summary>
		/// Every exception is caught here, so a failure becomes an error message plus removal of
		/// the payment item instead of a left-over item with a wrong sum.
		/// </summary>
		public override void OnPaymentAdded(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context) {
			PluginLog.StartMethod(PluginContext.Log);
			try {
				var data = _storage.GetData(order.Id);
				var (state, response) = ShowPaymentScreen(order, viewManager, data);
				PluginLog.DebugInfo(PluginContext.Log, "state is ", state);
				switch (state) {
					// Closing the screen without paying removes the payment item the cashier just
					// added.
					case StateType.Close:
						operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(SettingsService.DefaultPin));
						break;
					// Only the Payment state changes the sum; any other state leaves the item as
					// it is.
					case StateType.Payment:
						Payment(order, paymentItem, operationService, data, response);
						break;
				}
			} catch (Exception e) {
				PluginLog.DebugError(PluginContext.Log, e);
				PluginContext.Operations.AddErrorMessage(e.Message, "Garvolia");
				operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(SettingsService.DefaultPin));
			}
			PluginLog.FinishMethod(PluginContext.Log);
        }

		/// <summary>
		/// The state starts as Close, so the item is removed unless the screen reports Payment.
		/// </summary>
		private (StateType, List<PaymentResponse>) ShowPaymentScreen(IOrder order, UI.IViewManager viewManager, GarvoliaData data) {
				var state = StateType.Close;
				var response = new List<PaymentResponse>();
				// PaymentScreen is a window, so it is built on the WPF dispatcher thread; Invoke
				// is synchronous, so state and response are set before the method returns.
				Application.Current.Dispatcher.Invoke(() => {
					var screen = new PaymentScreen(_settings, _storage, _bonusPayment, _garvoliaOps, data.clients, PluginContext.Operations.GetOrderById(order.Id), viewManager);
					// A screen that is already in the Payment state when built is not shown at
					// all.
					if (screen.State != StateType.Payment) screen.ShowDialog();
					state = screen.State;
					// Payments marked skip are dropped, so they never count toward the item sum.
					response = screen.Payments.Where(a => a.skip == false).ToList();
				});
				return (state, response);
		}

		/// <summary>
		/// Removing the payment item cancels the bonuses of the whole order.
		/// </summary>
		public override void OnPaymentDeleting(IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context) {
			_submitPurchase.CancelPaymentBonuses(order);
		}


		/// <summary>
		/// Sets the payment item to the bonus total, then clears the canceled flag for the order.
		/// </summary>
		private void Payment(IOrder order, Data.Payments.IPaymentItem paymentItem, IOperationService operationService, GarvoliaData data, List<PaymentResponse> response) {

			PluginLog.StartMethod(PluginContext.Log);
			// Amounts are negated and divided by 100 to give the sum, so amounts -1500 and -250
			// give 17.50.
			var sum = (decimal)response.Sum(a => a.payments.Sum(b => -b.amount)) / 100;
			// The same value is passed as all three sum arguments.
			operationService.ChangePaymentItemSum(sum, sum, sum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(SettingsService.DefaultPin));
			if (data != null) {
				try {
					_storage.SetCanceled(order.Id, false);
				} catch (Exception e) {
					PluginLog.DebugError(PluginContext.Log, e);
					_storage.SetProcessed(order.Id, false);
				}
			}
			PluginLog.FinishMethod(PluginContext.Log);
		}
	}
}
