/*
 * Displays a window with the given title and message text, and closes itself when the Ok click
 * handler runs.
 */
using System.Windows;

namespace Resto.Front.Api.MindBoxPlugin
{
    public partial class OkWindow : Window
    {
        public OkWindow(string title, string text)
        {
            InitializeComponent();
            Title = title;
            TextBlock.Text = text;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
