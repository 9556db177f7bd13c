/*
 * Wraps host input dialogs and popups behind a null check on IViewManager. Phone, phone-or-card
 * and numeric entry all go through ShowExtendedInputDialog, and the answer is read by checking the
 * runtime type of the result. OK and yes/no popups are passed straight to the view manager.
 */
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.MindBoxPlugin.Helpers
{
    /// <summary>
    /// Dialogs on the host's view manager. Without a view manager every dialog answers as cancelled.
    /// </summary>
    public static class Dialog
    {
        public static string ShowPhoneDialog(IViewManager vm, string title, string text)
        {
            if (vm == null)
            {
                return null;
            }
            // Any result that is not a StringInputDialogResult, such as a cancel, makes the cast
            // yield null, so null is returned.
            return (vm.ShowExtendedInputDialog(title, text, new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.NumericString,
                TabTitleNumericString = "Телефон"
            }) as StringInputDialogResult)?.Result;
        }

        /// <summary>
        /// A typed number is returned as the phone, a swiped card as the card. With manual input
        /// disabled only the card slider is offered.
        /// </summary>
        public static (string phone, string card) ShowPhoneOrCardInputDialog(IViewManager vm, string title, bool disableManualInput)
        {
            if (vm == null)
            {
                return (null, null);
            }
            // The card slider is always on; the numeric phone tab is added only when manual input
            // is allowed.
            var settings = new ExtendedInputDialogSettings { EnableCardSlider = true };
            if (!disableManualInput)
            {
                settings.NumericInputMode = NumericInputMode.NumericString;
                settings.TabTitleNumericString = "Телефон";
            }
            var result = vm.ShowExtendedInputDialog(title, "Введите номер телефона или номер карты", settings);
            // At most one value is filled: a string result gives the phone, and a card result
            // gives its Track2 as the card. Any other result gives (null, null).
            return ((result as StringInputDialogResult)?.Result, (result as CardInputDialogResult)?.Track2);
        }

        public static string ShowNumberDialog(IViewManager vm, string title, string text, bool enableCardSlider)
        {
            if (vm == null)
            {
                return null;
            }
            // The numeric tab takes the dialog title as its caption. Even with the slider enabled,
            // a swiped card returns null here, because only string results are read.
            return (vm.ShowExtendedInputDialog(title, text, new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.NumericString,
                TabTitleNumericString = title,
                EnableCardSlider = enableCardSlider
            }) as StringInputDialogResult)?.Result;
        }

        public static void ShowOkPopup(IViewManager vm, string title, string text)
        {
            vm?.ShowOkPopup(title, text);
        }

        public static bool ShowYesNoPopup(IViewManager vm, string title, string text)
        {
            // With no view manager the answer is false, the same as choosing No.
            return vm != null && vm.ShowYesNoPopup(title, text);
        }
    }
}
