/*
 * Runs check-in for an order. It finds the order's loyalty data, refreshes it, keeps track of
 * which client is the main one, and then shows the member screen modally on the UI thread. Stored
 * data is used first, and a client lookup by order happens only when no stored data with clients
 * exists. If the screen closes in the redeem state, the codes and gift codes of every client are
 * saved against the order id. Exceptions in Invoke are logged and swallowed.
 */
using System.Linq;
using System.Windows;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LanleRa.Services
{
    class CheckInService : ICheckInService
    {
        private readonly ISettingsService _settings;
        private readonly IStorageService _storage;
        private readonly IGarvoliaOperationsService _garvoliaOps;

        public CheckInService(ISettingsService settings, IStorageService storage, IGarvoliaOperationsService garvoliaOps)
        {
            _settings = settings;
            _storage = storage;
            _garvoliaOps = garvoliaOps;
        }

        public void Invoke((IOrder order, IOperationService operation, IViewManager) ctx)
        {
            PluginContext.Log.StartMethod();
            try
            {
                var garvoliaData = _storage.GetData(ctx.order.Id);
                // Stored data with no clients is treated like no data and triggers a new client
                // search.
                if (garvoliaData == null || garvoliaData.clients.Count == 0)
                {
                    PluginContext.Log.DebugWarn("garvoliaData == null || garvoliaData.clients.Count == 0");
                    garvoliaData = _garvoliaOps.FindClient(ctx.order);
                }

                if (garvoliaData == null)
                {
                    PluginContext.Log.DebugError("garvoliaData == null");
                    return;
                }

                // The main client is chosen before the refresh. It is the first client flagged
                // main, otherwise the first in the list, or null when the list is empty.
                var mainClient = garvoliaData.clients.FirstOrDefault(a => a.main) ?? garvoliaData.clients.FirstOrDefault();
                var updatedData = _garvoliaOps.UpdateData(ctx.order);
                // Refreshed data replaces the current data only when it has at least one client; a
                // null or empty result keeps what was found earlier.
                if (updatedData?.clients?.Count > 0)
                {
                    garvoliaData = updatedData;
                }
                
                if (mainClient != null)
                {
                    PluginContext.Log.DebugInfo("mainClient != null");
                    // The main flag is carried over to the client in the current data with the
                    // same phone number. If no client matches, it is set on the earlier client
                    // object instead.
                    var client = garvoliaData.clients.FirstOrDefault(a => a.phoneNumber == mainClient.phoneNumber);
                    if (client != null)
                    {
                        client.main = true;
                    }
                    else
                    {
                        mainClient.main = true;
                    }
                }
                
                ShowMemberScreen(ctx, garvoliaData);
            }
            catch (System.Exception e)
            {
                PluginContext.Log.DebugError(e);
            }

            PluginContext.Log.FinishMethod();
        }

        private void ShowMemberScreen((IOrder order, IOperationService operation, IViewManager) ctx, GarvoliaData garvoliaData)
        {
                // Dispatcher.Invoke runs this on the UI thread and blocks the caller until the
                // dialog has closed and any codes are stored.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var screen = new MemberScreen(_settings, _storage, _garvoliaOps, ctx.order, garvoliaData.clients);
                    screen.ShowDialog();
                    
                    PluginContext.Log.DebugInfo("info.State is", screen.State);
                    if (screen.State == StateType.Redeem)
                    {
                        // Codes from all clients are gathered into one list and gift codes into
                        // another, in client order.
                        var codes = new System.Collections.Generic.List<string>();
                        var giftCodes = new System.Collections.Generic.List<string>();
                        foreach (var client in garvoliaData.clients)
                        {
                            codes.AddRange(client.Codes);
                            giftCodes.AddRange(client.GiftCodes);
                        }
                        
                        _storage.AddRedeem(ctx.order.Id, codes, giftCodes);
                    }
                });
        }
    }
}
