/*
 * Adds a plugins-menu button that clears Garvolia request data kept in the front's custom data
 * store. A key is cleared when it starts with the request-data prefix and does not end with the id
 * of an order that is still New or Bill. The button asks for confirmation and shows the count
 * first; ClearGarvoliaEntities removes the same set with no prompt. StartAsync adds the button and
 * Dispose removes it.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.LanleRa.DAL.Entities;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.Storages
{
    internal class CustomEntitiesManager : IHostedService, IDisposable
    {
        private const string ButtonCaption = "Garvolia entities";

        private IDisposable button;

        private string WindowMessage(int count)
        {
            return $"Garvolia data entities count: {count}. Do you want to remove it?";
        }

        public CustomEntitiesManager()
        { }

        private void OnButtonClick((IViewManager viewManager, IReceiptPrinter printer) actionParams)
        {
            PluginContext.Log.StartMethod();
            var entities = GetEntities();
            // Only a Yes answer removes anything; the count shown and the keys removed come from
            // separate passes over the same lazy query.
            if (actionParams.viewManager.ShowOkCancelPopup(ButtonCaption, WindowMessage(entities.Count()), "Yes", "NO"))
            {
                ClearEntities(entities);
            }
            PluginContext.Log.FinishMethod();
        }

        public static void ClearGarvoliaEntities()
        {
            PluginContext.Log.StartMethod();
            var entities = GetEntities();
            ClearEntities(entities);
            PluginContext.Log.FinishMethod();
        }

        private static IEnumerable<string> GetEntities()
        {
            var excludeOrderIds = PluginContext.Operations.GetOrders()
                .Where(o => o.Status == Data.Orders.OrderStatus.New || o.Status == Data.Orders.OrderStatus.Bill)
                .Select(o => o.Id);

            // The filter is lazy and runs when enumerated; a key ending with the id of a New or
            // Bill order is kept, so data for open orders survives.
            return PluginContext.Operations.GetAllCustomData().Keys.Where(i => i.StartsWith(GarvoliaDataEntity.RequestDataKeyPrefix) && excludeOrderIds.All(o => !i.EndsWith(o.ToString())));
        }

        private static void ClearEntities(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                PluginContext.Operations.TryRemoveCustomData(key);
            }
        }

        public void Dispose()
        {
            // The button is only set in StartAsync, so it is null if that never ran.
            button?.Dispose();
        }

        /// <summary>
        /// The returned handle is kept so Dispose can remove the button; StopAsync leaves it in
        /// place.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            button = PluginContext.Operations.AddButtonToPluginsMenu(ButtonCaption, OnButtonClick);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
