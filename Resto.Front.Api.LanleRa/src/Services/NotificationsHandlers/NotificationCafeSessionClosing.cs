/*
 * Hosted service that, while running, reacts to the cafe session closing notification by wiping
 * all plugin data from storage and clearing the entities held by CustomEntitiesManager. StartAsync
 * creates the subscription and StopAsync disposes it, so StopAsync must follow a StartAsync or it
 * throws on the null field.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.UI;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    [UsedImplicitly]
    sealed class NotificationCafeSessionClosing : IHostedService
    {
        #region Fields
        private readonly IStorageService _storage;
        private IDisposable _subscription;
        #endregion
        #region Constructors

        public NotificationCafeSessionClosing(IStorageService storage)
        {
            _storage = storage;
        }

        #endregion

        /// <summary>
        /// The printer and view manager passed with the notification are not used; storage is
        /// emptied first and the custom entities are cleared after it.
        /// </summary>
        private void Invoke((IReceiptPrinter receiptPrinter, IViewManager viewManager) ctx)
        {
            _storage.RemoveAllData();
            CustomEntitiesManager.ClearGarvoliaEntities();
        }            
        #region Plugin Lifecycle Methods

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscription = PluginContext.Notifications.CafeSessionClosing.Subscribe(Invoke);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription.Dispose();
            return Task.CompletedTask;
        }
        #endregion

    }
}
