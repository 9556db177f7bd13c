/*
 * Hosted service that watches order notifications and, when an order's status becomes Deleted,
 * cancels the bonuses tied to it and then asks the operations service to update its data. The
 * subscription lives between StartAsync and StopAsync, and errors on the stream go to the plugin
 * log.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    [UsedImplicitly]
    sealed class OrderChangedHandler : IObserver<EntityChangedEventArgs<IOrder>>, IHostedService
    {
        private readonly IGarvoliaOperationsService _garvoliaOps;
        private readonly ISubmitPurchaseService _submitPurchase;
        private IDisposable _subscription;

        public OrderChangedHandler(
            IGarvoliaOperationsService garvoliaOps,
            ISubmitPurchaseService submitPurchase)
        {
            _garvoliaOps = garvoliaOps;
            _submitPurchase = submitPurchase;
        }

        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            // Any other event type is ignored, so a deletion is only seen as a Changed event whose
            // status is Deleted.
            if (value.EventType != EntityEventType.Changed)
                return;

            if (value.Entity.Status == OrderStatus.Deleted)
            {
                // Cancellation runs first; CancelPaymentBonuses catches its own exceptions, so
                // UpdateData still runs when the cancel fails.
                _submitPurchase.CancelPaymentBonuses(value.Entity);
                _garvoliaOps.UpdateData(value.Entity);
            }
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }

        public void OnCompleted()
        {
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscription = PluginContext.Notifications.OrderChanged.Subscribe(this);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription.Dispose();
            return Task.CompletedTask;
        }
    }
}
