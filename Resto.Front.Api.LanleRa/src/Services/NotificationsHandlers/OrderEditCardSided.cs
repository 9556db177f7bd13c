/*
 * Reacts when a card is swiped while an order is being edited. StartAsync subscribes Invoke to
 * that notification and StopAsync disposes the subscription, so stopping relies on start having
 * run first. Invoke parses the card track, asks the Garvolia service for the member that matches
 * the card and the order's purchase, and stores that membership against the order. It then hands
 * the order to check-in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.ItemFactory;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    internal class OrderEditCardSided : IHostedService
    {
        private readonly IStorageService _storage;
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;
        private readonly ICheckInService _checkIn;

        /// <summary>
        /// Stays null until StartAsync runs.
        /// </summary>
        private IDisposable? _subscription;
        
        public OrderEditCardSided(
            IStorageService storage, 
            IGarvoliaService garvolia, 
            IPurchaseBuilder purchaseBuilder, 
            ICheckInService checkIn)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
            _checkIn = checkIn;
        }
        
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscription = PluginContext.Notifications.OrderEditCardSlided
                .Subscribe(Invoke);
            
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription.Dispose();
            
            return Task.CompletedTask;
        }
        
        public bool Invoke((CardInputDialogResult result, IOrder order, IOperationService operationService, IViewManager viewManager) ctx)
        {
            // Only the Track2 data of the card input is used to identify the customer.
            var customer = CardDataParser.Parse(ctx.result.Track2);
            
            var memberResult = _garvolia.GetMemberDetails(
                new MemberDetailsRequest
                {
                    customer = customer,
                    purchase = _purchaseBuilder.GetPurchase(ctx.order, null)
                });

            // Any status other than the exact string "ok" counts as not found. The cashier sees a
            // popup, false is returned, nothing is stored and check-in is skipped.
            if (memberResult.status != "ok")
            {
                ctx.viewManager.ShowOkPopup(
                    "Lanlera",
                    Resources.strings.Customer_not_found);
                return false;
            }
            
            // The returned membership is marked as main and given the parsed customer before it is
            // saved.
            memberResult.membership.main = true;
            memberResult.membership.customer = customer;
            
            // The stored record holds this single membership as the order's client list, and
            // check-in runs only after it is saved.
            _storage.AddOrUpdateData(new GarvoliaData
            {
                orderId = ctx.order.Id,
                clients = new List<Membership>
                {
                    memberResult.membership
                }
            });
            
            // Check-in gets the same order, operation service and view manager that came with the
            // notification.
            _checkIn.Invoke((ctx.order, ctx.operationService, ctx.viewManager));
            
            return true;
        }
    }
}
