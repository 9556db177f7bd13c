/*
 * Hosted service that observes screen changes from the front API as an IObserver of IScreen and
 * holds the purchase-submission service passed to its constructor. StartAsync subscribes this
 * instance to ScreenChanged and StopAsync disposes that subscription.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.Data.Screens;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    [UsedImplicitly]
    sealed partial class OnScreenChangeHandler : IHostedService, IObserver<IScreen>
    {
        private readonly ISubmitPurchaseService _submitPurchase;
        private IDisposable _subscription;

        public OnScreenChangeHandler(ISubmitPurchaseService submitPurchase)
        {
            _submitPurchase = submitPurchase;
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Errors on the screen stream are only logged through PluginLog.DebugError, and the
        /// subscription stays in place.
        /// </summary>
        public void OnError(Exception error)
        {
            PluginLog.DebugError(PluginContext.Log, error);
        }


        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscription = PluginContext.Notifications.ScreenChanged.Subscribe(this);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription.Dispose();
            return Task.CompletedTask;
        }
    }
}
