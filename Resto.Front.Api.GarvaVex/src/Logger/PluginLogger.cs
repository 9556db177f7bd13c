/*
 * Writes info, warning and error lines to the plugin log. Each line starts with the owning class
 * name and the calling member, which the compiler fills in through CallerMemberName. Every public
 * overload goes through a builder that can put an order or kitchen order description ahead of the
 * text. Warnings and errors can also append an exception. The shorter warning and error overloads
 * forward to the full ones and pass the caller name on explicitly.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.GarvaVex.Logger
{
    /// <summary>
    /// Простой класс для логгирования, добавляющий информацию о классе и методе вызова методов, сокращает количество строк при вызове логгирования и делает сообщения единообразными
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// Set once in the constructor and used as the first half of every "[className:caller]"
        /// prefix.
        /// </summary>
        private readonly string className;

        public PluginLogger(string className)
        {
            this.className = className;
        }

        #region SignedInfo

        public void SignedInfo(string message, [CallerMemberName] string caller = "")
        {
            // The null is cast to IOrder because BuildMessageWithOrder has both IOrder and
            // IKitchenOrder overloads, and a bare null would be ambiguous. With no order, the
            // message passes through unchanged, for example "[Foo:Bar] Started".
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder(message, (IOrder)null)}");
        }

        public void SignedInfo(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }
        
        public void SignedInfoCallerOnly([CallerMemberName] string caller = "")
        {
            // With an empty message and no order, the line is only the prefix plus a trailing
            // space, such as "[Foo:Bar] ".
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder("", (IOrder)null)}");
        }
        
        public void SignedInfoCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            // The empty message makes the builder emit only the order part, so the line is the
            // prefix followed by "Order:", the order's Number and its Id.
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        public void SignedInfo(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        public void SignedInfoCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder("", order)}");
        }
        #endregion

        #region SignedWarn

        public void SignedWarn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // The caller is passed on explicitly. Without it, the forwarded call would record
            // "SignedWarn" instead of the member that actually logged.
            SignedWarn(message, (IOrder)null, ex, caller);
        }
        public void SignedWarn(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            SignedWarn(message, order, null, caller);
        }

        public void SignedWarn(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            SignedWarn(message, order, null, caller);
        }

        public void SignedWarn(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            // A non-null exception is appended as ". Ex: " plus its ToString text, which carries
            // the exception type, message and stack trace.
            PluginContext.Log.Warn($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : ". Ex: " + ex)}");
        }

        public void SignedWarn(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : ". Ex: " + ex)}");
        }

        #endregion

        #region SignedError

        public void SignedError(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            SignedError(message, (IOrder)null, ex, caller);
        }
        
        public void SignedError(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            SignedError(message, order, null, caller);
        }
        
        public void SignedError(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            SignedError(message, order, null, caller);
        }

        public void SignedError(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            // This produces the same layout as warnings. Without an exception, nothing follows the
            // message.
            if (ex == null)
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}. Ex: {ex}");
        }

        public void SignedError(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}. Ex: {ex}");
        }

        #endregion

        #region private methods
        
        /// <summary>
        /// For example, message "Paid" with an order whose Number is 15 gives "Order: 15 (id:
        /// &lt;Id&gt;). Paid". An empty message gives only the order part. A null order returns the
        /// message as it is.
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
                return message;

            if (string.IsNullOrEmpty(message))
                return BuildOrderMessage(order);
            
            return $"{BuildOrderMessage(order)}. {message}";
        }

        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
                return "";
            
            return $"Order: {order.Number} (id: {order.Id})";
        }
        
        /// <summary>
        /// Mirrors the IOrder builder for kitchen orders. The only difference is the "KOrder"
        /// label, so log lines show which kind of order was attached.
        /// </summary>
        private string BuildMessageWithOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
                return message;

            if (string.IsNullOrEmpty(message))
                return BuildOrderMessage(order);
            
            return $"{BuildOrderMessage(order)}. {message}";
        }

        private string BuildOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
                return "";
            
            return $"KOrder: {order.Number} (id: {order.Id})";
        }
        #endregion
    }
}
