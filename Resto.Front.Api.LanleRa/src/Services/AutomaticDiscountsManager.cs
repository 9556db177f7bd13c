/*
 * Recalculates automatic discounts for one order by opening an edit of the current order and
 * passing the order and its edit context to the discount-setting service. A set of order ids,
 * locked on itself, allows only one recalculation per order at a time. The id is added before the
 * edit and removed in a finally block.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Services.NotificationsHandlers;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class AutomaticDiscountsManager : IAutomaticDiscountsManager
    {
        private readonly ISetDiscountsService _setDiscountsService;
        private readonly HashSet<Guid> _recalculating = new HashSet<Guid>();

        public AutomaticDiscountsManager(ISetDiscountsService setDiscountsService) => _setDiscountsService = setDiscountsService;

        public void RecalculateDiscounts(Guid orderId)
        {
            lock (_recalculating)
            {
                // Add returns false when the id is already present, so a second call for the same
                // order returns without editing, whether it comes from another thread or is nested
                // inside a running one.
                if (!_recalculating.Add(orderId))
                {
                    PluginContext.Log.DebugInfo($"{nameof(OrderChangedHandler)}: recalculation for order " +
                                                $"{orderId} is already running, skip");
                    return;
                }
            }

            // The lock is released before the edit, so recalculations of other orders are not held
            // up by this one.
            try
            {
                PluginContext.Operations.TryEditCurrentOrder(callbackArgs =>
                {
                    // Only the order open on the current screen can be edited, so a change to any
                    // other order is logged and dropped.
                    if (callbackArgs.Item1.Id != orderId)
                    {
                        PluginContext.Log.DebugInfo($"{nameof(OrderChangedHandler)}: changed order {orderId} " +
                                                    $"is not the current one ({callbackArgs.Item1.Id}), skip");
                        return;
                    }

                    _setDiscountsService.Invoke(
                        callbackArgs.Item1,
                        callbackArgs.Item2,
                        out _,
                        out _);
                });
            }
            catch (NotSupportedException)
            {
                PluginContext.Log.DebugInfo($"{nameof(OrderChangedHandler)}: current screen can't edit orders, " +
                                            $"skip recalculation for order {orderId}");
            }
            catch (OperationCanceledException)
            {
                PluginContext.Log.DebugInfo($"{nameof(OrderChangedHandler)}: current screen canceled the edit, " +
                                            $"skip recalculation for order {orderId}");
            }
            finally
            {
                lock (_recalculating)
                {
                    _recalculating.Remove(orderId);
                }
            }
        }
    }
}
