/*
 * Builds the plug-in's service graph on first access to Instance and starts every hosted service,
 * blocking until each StartAsync finishes. The provider creates the singletons when a hosted
 * service first needs them. Dispose stops only the services that did start, then disposes the
 * provider and clears the instance, so the next access builds a fresh container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.LanleRa.ChequeTaskProcessors;
using Resto.Front.Api.LanleRa.PaymentProcessor;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Services.ExternalOperations;
using Resto.Front.Api.LanleRa.Services.ItemFactory;
using Resto.Front.Api.LanleRa.Services.NotificationsHandlers;
using Resto.Front.Api.LanleRa.Storages;

namespace Resto.Front.Api.LanleRa.DAL
{
	/// <summary>
	/// Контейнер сервисов плагина; запускает фоновые сервисы по порядку и останавливает их в обратном.
	/// </summary>
	internal sealed class DIContainer : IDisposable
	{
		private static DIContainer _instance;

		/// <summary>
		/// If the constructor throws, nothing is assigned and the next access tries again.
		/// </summary>
		public static DIContainer Instance => _instance ??= new DIContainer();

		private readonly ServiceProvider _provider;
		/// <summary>
		/// Only services whose StartAsync returned are recorded, so Dispose never stops one that
		/// did not start.
		/// </summary>
		private readonly List<IHostedService> _started = new List<IHostedService>();

		private DIContainer()
		{
			var services = new ServiceCollection()
				.AddSingleton<ISettingsService, SettingsService>()
				.AddSingleton<IStorageService, StorageService>()
				.AddSingleton<IGarvoliaService, GarvoliaService>()
				.AddSingleton<IPaymentTypeService, PaymentTypeService>()
				.AddSingleton<IModifierItemFactory, ModifierPositionLineFactory>()
				.AddSingleton<OrderProductItemFactory>()
				.AddSingleton<CompoundPositionLineFactory>()
				.AddSingleton<ServicePositionLineFactory>()
				.AddSingleton<IOrderItemsFactory, OrderItemsFactory>()
				.AddSingleton<IPurchaseBuilder, PurchaseBuilder>()
				.AddSingleton<ISubmitPurchaseService, SubmitPurchaseService>()
				.AddSingleton<IGarvoliaOperationsService, GarvoliaOperationsService>()
				.AddSingleton<IBonusPaymentService, BonusPaymentService>()
				.AddSingleton<ISetDiscountsService, SetDiscountsService>()
				.AddSingleton<ICheckInService, CheckInService>()
				// Платёжные системы первыми: PaymentTypeService ищет их типы по ключу.
				.AddHostedService<GarvoliaBonusPaymentProcessor>()
				.AddHostedService<GarvoliaDiscountPaymentProcessor>()
				.AddHostedService<GarvoliaDiscountAnonymousPaymentProcessor>()
				.AddHostedService<ChequeTaskProcessor>()
				.AddHostedService<ExternalOperationsManager>()
				.AddHostedService<LoyaltyButton>()
				.AddHostedService<CustomEntitiesManager>()
				.AddHostedService<BillChequePrinting>()
				.AddHostedService<CashChequePrinting>()
				.AddHostedService<NavigateToPaymentScreen>()
				.AddHostedService<NotificationCafeSessionClosing>()
				.AddHostedService<OnScreenChangeHandler>()
				.AddHostedService<OrderChangedHandler>()
				.AddHostedService<OrderEditCardSided>();
			_provider = services.BuildServiceProvider();
			try
			{
				// GetServices yields hosted services in the order they were added above, and that
				// is the start order.
				foreach (var service in _provider.GetServices<IHostedService>())
				{
					// Each start is awaited synchronously, and a failure ends the loop at that
					// service.
					service.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
					_started.Add(service);
				}
			}
			catch
			{
				// Stops the services already started and frees the provider before the exception
				// reaches the caller.
				Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			// Enumerable.Reverse is called explicitly because List has its own void Reverse, which
			// would reorder the list in place.
			foreach (var service in Enumerable.Reverse(_started))
			{
				// An exception from one StopAsync leaves the remaining services running and the
				// provider undisposed.
				service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
			}
			_started.Clear();
			_provider.Dispose();
			// Clearing the field lets Instance build a new container later.
			_instance = null;
		}
	}
}
