/*
 * Calls Storage.RemoveAllData when the cafe session closes, so stored order records do not carry
 * over from one shift to the next.
 */
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LanleRa.Service
{
    /// <summary>
    /// Сервис события закрытия смены.
    /// </summary>
    internal static class NotificationCafeSessionClosing
    {
        /// <summary>
        /// Обработчик сервиса.
        /// </summary>
        public static void Invoke((IReceiptPrinter, IViewManager) ctx)
        {
            Storage.RemoveAllData();
        }
    }
}
