/*
 * Plug-in entry point. The constructor starts the UI dispatcher, tolerating a failure there, and
 * then makes the subscriptions held in _subscriptions. Dispose unsubscribes before shutting the
 * dispatcher down.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;

namespace Resto.Front.Api.LanleRa
{
	/// <summary>
	/// Плагин лояльности.
	/// </summary>
	[PluginLicenseModuleId(SettingsService.ModuleId)]
	public sealed class LanleRa : IFrontPlugin
	{
		private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

		public LanleRa()
		{
			PluginContext.Log.StartMethod();
			try
			{
				UiDispatcher.InitializeUiDispatcher();
			}
			catch (Exception e)
			{
				// A dispatcher failure is only logged, so the subscriptions are still made.
				PluginContext.Log.DebugError(e);
			}
			_subscriptions.Subscribe();
			PluginContext.Log.FinishMethod();
		}

		public void Dispose()
		{
			// Nothing guards this call, so an exception here skips the dispatcher shutdown below.
			_subscriptions.Unsubscribe();
			try
			{
				UiDispatcher.ShutdownUiDispatcher();
			}
			catch (Exception e)
			{
				PluginContext.Log.DebugError(e);
			}
		}
	}
}
