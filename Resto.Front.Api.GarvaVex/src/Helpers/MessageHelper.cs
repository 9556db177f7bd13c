/*
 * Shows a yes/no window on the WPF application's UI thread and, because Dispatcher.Invoke waits
 * for it, returns the window's Result after the dialog closes.
 */
using System.CodeDom.Compiler;
using System.Windows;

namespace Resto.Front.Api.GarvaVex.Helpers {
	static class MessageHelper {
		public static bool ShowMessage(string caption, string text, string yes_text, string no_text) {
			bool result = false;

			Application.Current.Dispatcher.Invoke(() => {
				var message = new YesNoWindow(caption, text, yes_text, no_text);
				message.ShowDialog();
				result = message.Result;
			});

			return result;
		}
	}
}
