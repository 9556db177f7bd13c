/*
 * Reacts to the platform's navigating-to-payment notification: StartAsync subscribes Invoke and
 * StopAsync disposes that subscription. On each notification, Invoke reads the order's stored
 * loyalty data and, when identification checking is on and no client is attached, asks the cashier
 * whether to identify a member, which may run check-in. It then applies discounts through the
 * discount service and may show the redeem error window. Both windows are shown modally through a
 * blocking dispatcher call, so check-in, discounts and error display happen in that order within
 * one call.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.OperationContexts;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;


namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    /// <summary>
    /// Before payment, may ask the cashier to identify a member, then applies loyalty discounts and
    /// can show asset redemption errors.
    /// </summary>
    [UsedImplicitly]
    sealed class NavigateToPaymentScreen : IHostedService
    {
        /// <summary>
        /// Injected by the host and kept for the life of the service, so every notification uses
        /// the same instances.
        /// </summary>
        private readonly IStorageService _storage;
        private readonly ISetDiscountsService _setDiscounts;
        private readonly ICheckInService _checkIn;
        private readonly ISettingsService _settings;

        /// <summary>
        /// Null until StartAsync subscribes.
        /// </summary>
        private System.IDisposable _subscription;

        public NavigateToPaymentScreen(
            IStorageService storage,
            ISetDiscountsService setDiscounts,
            ICheckInService checkIn,
            ISettingsService settings)
        {
            _storage = storage;
            _setDiscounts = setDiscounts;
            _checkIn = checkIn;
            _settings = settings;
        }

        #region Plugin Lifecycle Methods

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The returned handle is kept so StopAsync can unsubscribe.
            _subscription = PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(Invoke);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The null-conditional lets StopAsync run even when StartAsync never did.
            _subscription?.Dispose();
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Only the order, operation service and view manager from this tuple are used; the point
        /// of sale and payment context are only passed along to AskIdentification.
        /// </summary>
        public void Invoke(
            (Data.Orders.IOrder order,
            Data.Organization.IPointOfSale source,
            IOperationService operationService,
            UI.IViewManager viewManager,
            INavigatingToPaymentScreenOperationContext context) ctx)
        {
            PluginLog.StartMethod(PluginContext.Log);

            // Read once and used only for the prompt decision; data stored by check-in during the
            // prompt is not read back here.
            var data = _storage.GetData(ctx.order.Id);

            // Read on each notification, so a changed setting takes effect on the next move to
            // payment.
            var check_identification = _settings.CheckIdentification;

            // The prompt appears only when identification checking is on and no client is attached
            // to the order.
            if ((data == null || data.clients == null || data.clients.Count == 0) & check_identification)
            {
                // The branch is reached only when check_identification is true, so the logged
                // value is always True.
                PluginLog.DebugWarn(PluginContext.Log, string.Format("data == null || data.clients == null || data.clients.Count == 0, check_identification is {0}", check_identification));

                AskIdentification(ctx);
            }

            // Discounts are applied every time, whether or not a member was identified.
            _setDiscounts.Invoke(ctx.order, ctx.operationService, out var errors, out var success);

            // Redeem errors are shown only when the setting allows it; otherwise they are dropped.
            if (errors.Count > 0 && _settings.ShowViolationOfAssetsWindow)
            {
                ShowRedeemError(errors);
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }

        private void AskIdentification((Data.Orders.IOrder order, Data.Organization.IPointOfSale source, IOperationService operationService, UI.IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) ctx)
        {
                // Windows must be created on the WPF dispatcher thread; Invoke blocks until the
                // dialog closes, so check-in completes before discounts are applied.
                Application.Current.Dispatcher.Invoke(
                    new System.Action(
                        () =>
                        {
                            var window = new YesNoWindow(_settings,
                                                        strings.Member_identification,
                                                        strings.AskMember,
                                                        strings.SkipIdentification,
                                                        strings.ContinueIdentification,
                                                        null,
                                                        null,
                                                        "#32CD32");
                            window.ShowDialog();

                            // A false result starts the check-in flow.
                            if (!window.Result)
                            {
                                // Check-in receives only the order, operation service and view
                                // manager, so it runs with the same context as a loyalty button
                                // press.
                                _checkIn.Invoke((ctx.order, ctx.operationService, ctx.viewManager));
                            }
                        }
                ));
        }

        private void ShowRedeemError(System.Collections.Generic.Dictionary<string, string> errors)
        {
                Application.Current.Dispatcher.Invoke(
                    new System.Action(
                        () =>
                        {
                            var window = new RedeemError(_settings, errors);
                            // ShowDialog keeps the dispatcher call open until the window closes,
                            // so the finish log in Invoke is written afterwards.
                            window.ShowDialog();
                        }
                ));
        }
    }
}
