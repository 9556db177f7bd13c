/*
 * Handles an order moving to the payment screen. If no client is attached and the
 * check_identification setting is on, the cashier is asked about member identification, and
 * check-in runs when the window's Result is false. Discounts are then recalculated, and any errors
 * are shown only when show_violation_of_assets_window is enabled.
 */
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Api.LanleRa.Exceptions;
using Resto.Front.Api.LanleRa.Resources;
using System.Windows;
using Resto.Front.Api.LanleRa.Properties;

namespace Resto.Front.Api.LanleRa.Service
{
    internal static class NavigateToPaymentScreen
    {
        public static void Invoke((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) ctx)
        {
            PluginLog.StartMethod(PluginContext.Log);

            var data = Storage.GetData(ctx.Item1.Id);

            // A missing record, a null client list and an empty client list all count as an
            // unidentified order.
            if ((data == null || data.clients == null || data.clients.Count == 0) && Settings.Default.check_identification)
            {
                PluginLog.DebugWarn(PluginContext.Log, $"data == null || data.clients == null || data.clients.Count == 0, check_identification is {Settings.Default.check_identification}");

                Application.Current.Dispatcher.Invoke(() =>
                {
                    YesNoWindow areYouSure = new YesNoWindow(strings.Member_identification, strings.AskMember, strings.SkipIdentification, strings.ContinueIdentification);
                    areYouSure.ShowDialog();

                    if (areYouSure.Result == false)
                    {
                        // Runs inside the dispatcher callback, so check-in happens on the UI
                        // thread before this method goes on. The tuple is repacked to the (order,
                        // operation service, view manager) shape CheckIn takes.
                        CheckIn.Invoke((ctx.Item1,ctx.Item3,ctx.Item4));
                    }
                });
            }

            // The success messages are discarded here, and only errors are shown.
            SetDiscounts.Invoke(ctx.Item1, ctx.Item3, out var errors, out _);

            if (errors.Count > 0 && Settings.Default.show_violation_of_assets_window)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RedeemError areYouSure = new RedeemError(errors);
                    areYouSure.ShowDialog();
                });
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }
    }
}
