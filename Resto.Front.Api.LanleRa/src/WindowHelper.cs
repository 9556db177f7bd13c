/*
 * Provides small WPF helpers: one raises a window above the others, and the other fills a set of
 * text blocks with a guest's Membership data under localized labels from strings.
 */
using System.Windows;
using System.Windows.Controls;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Resources;

namespace Resto.Front.Api.LanleRa
{
    internal static class WindowHelper
    {
        /// <summary>
        /// Поднять окно поверх остальных.
        /// </summary>
        public static void BringToFront(Window window)
        {
            // Turning Topmost on and then off lifts the window above the others once without
            // pinning it on top.
            window.Topmost = true;
            window.Topmost = false;
        }

        /// <summary>
        /// Показать данные гостя. Балансы в сотых долях.
        /// </summary>
        public static void FillDisplayControls(this Membership info, TextBlock fio, TextBlock id, TextBlock birthday, TextBlock bonus, TextBlock credit, TextBlock state, TextBlock tags)
        {
            fio.Text = $"{info.firstName} {info.lastName}";
            // The member id falls back to commonExtId when customer or its memberId is null.
            id.Text = $"{strings.Member_ID}: {info.customer?.memberId ?? info.commonExtId}";
            birthday.Text = $"{strings.Birthday}: {info.birthday}";
            // The monetary value is divided by 100m, so 12345 shows as 123.45. A missing balance
            // at any level leaves the text after the label empty.
            bonus.Text = $"{strings.Points}: {info.pointsBalance?.balance?.monetary / 100m}";
            credit.Text = $"{strings.Credit}: {info.creditBalance?.balance?.monetary / 100m}";
            state.Text = $"{strings.Status}: {info.status}";
            // Null tags print as an empty list instead of throwing.
            tags.Text = $"{strings.Tags}: {string.Join(", ", info.tags ?? new System.Collections.Generic.List<string>())}";
        }
    }
}
