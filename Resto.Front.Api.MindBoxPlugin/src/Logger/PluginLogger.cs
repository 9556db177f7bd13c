/*
 * Formats entries for the host log. Each entry is prefixed with the class name given at
 * construction and the calling member's name, which CallerMemberName supplies. The order overloads
 * put either the order's number and id or a bare order id in front of the message, then hand off
 * to Info, Warn or Error, so the prefix is added only once.
 */
using Resto.Front.Api.Data.Orders;
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.MindBoxPlugin.Logger
{
    /// <summary>
    /// Writes to the host log with a "[class:method]" prefix and, for the *Order forms, the order.
    /// </summary>
    public class PluginLogger
    {
        private readonly string className;

        public PluginLogger(string className)
        {
            this.className = className;
        }

        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {message}");
        }

        public void Warn(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{className}:{caller}] {message}");
        }

        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // When an exception is given, ". Ex: " and its full ToString are appended; otherwise
            // nothing is added.
            PluginContext.Log.Error($"[{className}:{caller}] {message}{(ex == null ? "" : ". Ex: " + ex)}");
        }

        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            // caller is passed on explicitly, so the prefix names the member that called InfoOrder
            // and not InfoOrder itself.
            Info($"{OrderText(order)}. {message}", caller);
        }

        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            Info($"Order id: {orderId}. {message}", caller);
        }

        public void WarnOrder(string message, IOrder order, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // WarnOrder appends the exception text itself, because Warn takes no exception
            // parameter.
            Warn($"{OrderText(order)}. {message}{(ex == null ? "" : ". Ex: " + ex)}", caller);
        }

        public void ErrorOrder(string message, IOrder order, Exception ex = null, [CallerMemberName] string caller = "")
        {
            Error($"{OrderText(order)}. {message}", ex, caller);
        }

        public void ErrorOrder(string message, Guid? orderId, Exception ex = null, [CallerMemberName] string caller = "")
        {
            Error($"Order id: {orderId}. {message}", ex, caller);
        }

        /// <summary>
        /// Example: an order with number 15 gives "Order: 15 (id: &lt;its id&gt;)". A null order
        /// prints "Order: &lt;null&gt;" instead of throwing.
        /// </summary>
        private static string OrderText(IOrder order) => order == null ? "Order: <null>" : $"Order: {order.Number} (id: {order.Id})";
    }
}
