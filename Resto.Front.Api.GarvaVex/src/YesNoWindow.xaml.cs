/*
 * Asks a yes/no question: the constructor sets the caption, message and both button labels, and
 * each button stores its answer in Result and then closes the window.
 */
using System.Windows;

namespace Resto.Front.Api.GarvaVex
{
    public partial class YesNoWindow : Window
    {
        /// <summary>
        /// Stays false when the window is closed without pressing either button, so that case reads
        /// the same as No.
        /// </summary>
        public bool Result { get; private set; }

        public YesNoWindow(string caption, string text, string yes_text, string no_text)
        {
            InitializeComponent();
            Title = caption;
            MessageText.Text = text;
            YesButton.Content = yes_text;
            NoButton.Content = no_text;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }
    }
}
