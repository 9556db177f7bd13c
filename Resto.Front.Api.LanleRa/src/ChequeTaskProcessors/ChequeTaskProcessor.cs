/*
 * Links the front's fiscal cheque printing to the purchase server. StartAsync registers the
 * instance as a cheque task processor, and StopAsync disposes that registration. Before each
 * cheque, a refund cancels the order's bonus payments. Any other cheque submits a purchase request
 * built from the order and its stored data (clients, benefits), then may print a separate QR slip
 * when no customer is attached. BeforeDoCheckAction returns null on both paths, and the
 * after/before hooks for sessions, reports and cash movements have no behaviour.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Resto.Front.Api.LanleRa.ChequeTaskProcessors
{
	/// <summary>
	/// Built with injected settings, storage, submit and builder services. It acts both as a cheque
	/// hook and as a hosted service that controls its own registration.
	/// </summary>
	sealed class ChequeTaskProcessor(
			  ISettingsService settingsService,
			  IStorageService storage,
			  ISubmitPurchaseService submitPurchase,
			  IPurchaseBuilder purchaseBuilder
		) : Api.Devices.IChequeTaskProcessor, IHostedService
	{
		private readonly ISettingsService _settingsService = settingsService;
		private readonly IStorageService _storage = storage;
		private readonly ISubmitPurchaseService _submitPurchase = submitPurchase;
		private readonly IPurchaseBuilder _purchaseBuilder = purchaseBuilder;

		/// <summary>
		/// Set by StartAsync and disposed by StopAsync. It stays null until start, which is why
		/// StopAsync uses the null-conditional call.
		/// </summary>
		private IDisposable? _registration;

		public bool IsPrimary => true;

		/// <summary>
		/// Метод, вызываемый перед печатью(для заказа) на фискальнике.
		/// </summary>
		/// <param name="chequeTask">Задача печати.</param>
		/// <param name="device">Касса.</param>
		/// <param name="chequeExtensions">Платежи в чеке.</param>
		/// <param name="viewManager">Интерфейс.</param>
		/// <returns>
		/// Следует вернуть не null только в том случае, если нужно перекрыть механизм вызова фискальников.
		/// Если возвращается не null, то все фискальники перестанут быть задействованы в печати чеков.
		/// Используется для аптизации печати фискальных чеков при использовании плагинов фискальных чеков.
		/// Для сервисного печатания чеков рекомендуется также использовать данный метод.
		/// </returns>
		public Resto.Front.Api.Data.Device.BeforeDoCheckActionResult BeforeDoCheckAction(Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.CashRegisterChequeExtensions chequeExtensions, Resto.Front.Api.UI.IViewManager viewManager)
		{
			// The non-refund path logs its finish below; the refund path logs it inside
			// RefundPurchase.
			PluginContext.Log.StartMethod();
			// .Value requires the task to carry an order id.
			var orderId = chequeTask.OrderId.Value;
			if (chequeTask.IsRefund)
			{
				return RefundPurchase(orderId);
			}
			// Both items are null when submission threw.
			var (transactionId, customers) = SubmitPurchase(orderId);
			// No customers means the stored clients were empty, no stored record existed (the list
			// stays []), or submission failed. After a failure the null transactionId makes
			// PrintQr return early.
			if ((customers is null || customers.Count() == 0))
			{
				PrintQr(chequeTask, transactionId!);
			}
			PluginContext.Log.FinishMethod();
			return null;
		}

		/// <summary>
		/// Reads the order's stored record, builds and submits the purchase, and returns the
		/// transaction id with the customers that were sent.
		/// </summary>
		private (string?, IEnumerable<Customer>?) SubmitPurchase(Guid orderId)
		{
			GarvoliaData? data = _storage.GetData(orderId);
			// The purchase is built from the live order and the stored benefits, which are null
			// when no record exists.
			SubmitPurchaseRequest request = new()
			{
				customers = [],
				purchase = _purchaseBuilder.GetPurchase(PluginContext.Operations.GetOrderById(orderId), data?.benefits)
			};

			if (data is not null)
			{
				// This replaces the empty list. If the stored clients are null, customers becomes
				// null.
				request.customers = data?.clients?.Select(a => a.customer).ToList();
				if (data?.benefits is not null)
				{
					// Deals and redeem assets are filled only when benefits were stored.
					request.deals = _purchaseBuilder.GetDeals(data.benefits);
					request.redeemAssets = _purchaseBuilder.GetAssets(data.benefits);
				}
			}
			else
			{
				// On the first cheque for an order, this saves a blank unprocessed record so later
				// steps find one.
				_storage.AddOrUpdateData(
					new GarvoliaData
					{
						clients = [],
						codes = [],
						orderId = orderId,
						processed = false
					}
				);
			}

			// The Submit result is discarded. Any exception is logged, the order is marked
			// unprocessed and no QR is printed.
			try
			{
				_ = _submitPurchase.Submit(orderId, request);
				return (request.purchase.transactionId, request.customers);
			}
			catch (Exception e)
			{
				PluginContext.Log.DebugError(e);
				_storage.SetProcessed(orderId, false);
				return (null, null);
			}
		}

		/// <summary>
		/// Cancels bonus payments only if the order can still be found; otherwise it does nothing.
		/// It always returns null.
		/// </summary>
		private Resto.Front.Api.Data.Device.BeforeDoCheckActionResult? RefundPurchase(Guid orderId)
		{
			var order = PluginContext.Operations.TryGetOrderById(orderId);
			if (order is not null)
			{
				_submitPurchase.CancelPaymentBonuses(order);
			}
			PluginContext.Log.FinishMethod();
			return null;	
		}

		private void PrintQr(Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, string transactionId)
		{
			PluginContext.Log.StartMethod();
			PluginContext.Log.DebugInfo("OrderNumber", chequeTask.OrderNumber);
			PluginContext.Log.DebugInfo("transactionId", transactionId);
			// The check comes after logging, so a null id still appears in the log.
			if (transactionId is null) return;
			// Printing is opt-in through settings.
			if (!_settingsService.PrintQrSeparately)
			{
				return;
			}

			// The bill printer is preferred, with the receipt printer as the fallback.
			var printer = PluginContext.Operations.TryGetBillPrinter() ?? PluginContext.Operations.TryGetReceiptChequePrinter();
			if (printer is null)
			{
				PluginContext.Log.DebugWarn("Printer not found");
				// Tells the cashier the QR slip could not be printed, instead of failing the
				// cheque.
				PluginContext.Operations.AddWarningMessage(strings.QRPrinterNotFound, "Garvolia");
				return;
			}
			
			// The host takes its subdomain from BusinessId, and the transaction id goes in the
			// query string.
			var content = $"https://{_settingsService.BusinessId}.comosense.net/purchasescanner?transactionId={transactionId}";
			List<XElement> elements = [new XElement("qrcode", content)];
			if (!string.IsNullOrEmpty(_settingsService.AdditionalInformationForQr))
			{
				// The setting is a format string in which {0} becomes the order number; for
				// example, "Order {0}" with order 15 gives "Order 15".
				elements.Add(new XElement("wrap", string.Format(_settingsService.AdditionalInformationForQr, chequeTask.OrderNumber)));
			}

			// The markup is a doc root holding the qrcode element and then the optional wrap text.
			Resto.Front.Api.Data.Print.Document document = new()
			{
				Markup = new XElement("doc", elements)
			};

			PluginContext.Operations.Print(printer, document);
			PluginContext.Log.FinishMethod();
		}


		public Task StartAsync(CancellationToken cancellationToken)
		{
			// The returned handle is kept so StopAsync can unregister.
			_registration = PluginContext.Operations.RegisterChequeTaskProcessor(this);
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_registration?.Dispose();
			return Task.CompletedTask;
		}

		/// <summary>
		/// This and the hooks below are required by the interface and do nothing.
		/// </summary>
		public void AfterDoCheckAction(Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.UI.IViewManager viewManager)
		{

		}

		public void AfterDoFfd11CorrectionOnPaymentOrderAction(Resto.Front.Api.Data.Device.Tasks.Ffd11CorrectionTask correctionTask, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.Data.Device.ICashRegisterInfo device, IOperationService operationService, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void AfterPayIn(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void AfterPayOut(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void AfterXReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void AfterZReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void BeforePayIn(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void BeforePayOut(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void BeforeXReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void BeforeZReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal cashRest, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void AfterOpenSession(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
		{
		}

		public void BeforeOpenSession(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
		{


		}
	}
}
