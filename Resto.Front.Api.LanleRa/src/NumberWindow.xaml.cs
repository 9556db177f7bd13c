/*
 * Runs a small numeric entry dialog. Digits come from on-screen buttons or typing, a "+" is always
 * stripped, and when max is given the value is clamped to the range 0..max. Number stays null
 * unless the user confirms with the confirm button or Enter; then it takes the box text.
 */
using Resto.Front.Api.LanleRa.Services.Cfg;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Resto.Front.Api.LanleRa
{
    public partial class NumberWindow : Window
    {
        private readonly ISettingsService _settings;
        /// <summary>
        /// Null means the text is not clamped or checked as a number.
        /// </summary>
        private int? max;

        public string Number { get; set; }

        internal NumberWindow(ISettingsService settings, string description, int? max = null, string default_text = "")
        {
            _settings = settings;
            InitializeComponent();
            Title = _settings.LoyaltyName;
            LoyaltyTitle.Text = _settings.LoyaltyName;
            searchButton.Visibility = Visibility.Hidden;
            Number = null;
            Loaded += CardWindow_Loaded;
            LostFocus += (object sender, RoutedEventArgs args) =>
            {
                PluginContext.Log.InfoFormat("LostFocus: {0}", IsFocused);
            };
            GotFocus += (object sender, RoutedEventArgs args) =>
            {
                PluginContext.Log.InfoFormat("GotFocus: {0}", IsFocused);
            };
            this.description.Text = description;
            if (!string.IsNullOrEmpty(default_text))
            {
                Card.Text = default_text;
                // Puts the caret at the end, so new digits are appended after the default text.
                Card.SelectionStart = Card.Text.Length;
            }
            this.max = max;
            Title = _settings.LoyaltyName;
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.BringToFront(this);
            Activate();
            Card.Focus();
        }

        private void Card_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reassigning Text raises TextChanged again, and the second pass finds the value in
            // range. With max 50, typing "75" becomes "50", and "-3" becomes "0".
            Card.Text = Clean(Card.Text);
            if (int.TryParse(Card.Text, out var value))
            {
                if (max.HasValue && value > max)
                {
                    Card.Text = max.Value.ToString();
                }
                if (max.HasValue && value < 0)
                {
                    Card.Text = "0";
                }
            }
            else if (max.HasValue)
            {
                // With max set, text that is not a number, including empty text after Clear,
                // becomes "0".
                Card.Text = "0";
            }
            // The search button is visible only while the box has text.
            searchButton.Visibility = Card.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        private string Clean(string text)
        {
            return text.Replace("+", "");
        }

        private void OnNumberButtonClick(object sender, RoutedEventArgs e)
        {
            // Each digit button appends its Tag text; a button with no Tag appends nothing.
            Card.Text += (sender as Button).Tag?.ToString();
            Card.SelectionStart = Card.Text.Length;
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            Card.Text = "";
            Card.SelectionStart = Card.Text.Length;
        }

        private void ButtonRemove_Click(object sender, RoutedEventArgs e)
        {
            if (Card.Text.Length > 0)
            {
                Card.Text = Card.Text.Substring(0, Card.Text.Length - 1);
                Card.SelectionStart = Card.Text.Length;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting Number, so Number stays null.
            Close();
        }

        private void OnButtonClose(object sender, RoutedEventArgs e)
        {
            Number = Card.Text;
            Close();
        }

        private void Card_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Enter confirms in the same way as the confirm button.
            if (e.Text == "\r")
            {
                OnButtonClose(null, null);
            }
        }
    }
}
