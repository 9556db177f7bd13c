// Stand-in of the host program's plug-in API: dialogs answered from the driver's queue, messages recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>The host's dialogs. Answers come from StandInHost.Answers; an empty queue answers as cancel.</summary>
    public sealed class ViewManager : IViewManager
    {
        private readonly StandInHost host;
        public ViewManager(StandInHost host) { this.host = host; }

        private string Answer(string what)
        {
            var answer = host.NextAnswer();
            host.Show("dialog: " + what + " -> " + (answer ?? "(cancel)"));
            return answer;
        }

        public void ShowOkPopup(string title, string message, string buttonText = null) => host.Show("popup: " + title + ": " + message);
        public void ShowErrorPopup(string message) => host.Show("error popup: " + message);
        public void ChangeProgressBarMessage(string message) => host.Show("progress: " + message);
        public bool ShowOkCancelPopup(string title, string message, string okText, string cancelText) => IsYes(Answer(title + ": " + message));
        public bool ShowYesNoPopup(string title, string message) => IsYes(Answer(title + ": " + message));
        private static bool IsYes(string a) => a != null && (a == "yes" || a == "ok" || a == "y");

        /// <summary>
        /// selectedIndex and buttonWidth are ignored. A numeric answer is returned unchecked, so a
        /// queued index out of range comes back as it is, which the host's chooser cannot return.
        /// </summary>
        public int ShowChooserPopup(string title, IList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Default)
        {
            var a = Answer(title + " [" + string.Join(" | ", items) + "]");
            return int.TryParse(a, out var i) ? i : items.IndexOf(a);
        }

        public T ShowChooserPopup<T>(string title, IEnumerable<T> items, Func<T, string> textSelector, T selectedItem) where T : class
        {
            var list = items.ToList();
            var a = Answer(title + " [" + string.Join(" | ", list.Select(textSelector)) + "]");
            return int.TryParse(a, out var i) && i >= 0 && i < list.Count ? list[i] : list.FirstOrDefault(x => textSelector(x) == a);
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type, int initialValue = 0)
        {
            var a = Answer(title);
            if (a == null) return null;
            return type == InputDialogTypes.Number ? new NumberInputDialogResult { Number = double.Parse(a) } : (IInputDialogResult)new StringInputDialogResult { Result = a };
        }

        /// <summary>"card:TRACK2" answers as a swiped card, "barcode:CODE" as a scanned barcode, anything else as typed text.</summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            // The settings are ignored. A "card:" or "barcode:" answer is returned even when the
            // settings turn the card slider or the barcode input off.
            var a = Answer(title + " " + message);
            if (a == null) return null;
            if (a.StartsWith("card:")) return new CardInputDialogResult { Track2 = a.Substring(5) };
            if (a.StartsWith("barcode:")) return new BarcodeInputDialogResult { Barcode = a.Substring(8) };
            return new StringInputDialogResult { Result = a };
        }

        public string ShowKeyboard(string title, string initialText = "", bool multiline = false, int maxLength = int.MaxValue, bool capitalize = false, bool password = false, string hint = null, string buttonText = null)
            => Answer(title);
    }
}
