/*
 * Asks a yes-or-no question in a window and reports the answer through Result, plus Register for
 * an optional third choice. Result starts false and changes only when a button or the Enter key
 * closes the window. The caller supplies the texts and may supply button colors; the register
 * button appears only when its text is given.
 */
using Resto.Front.Api.LanleRa.Services.Cfg;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Resto.Front.Api.LanleRa
{
    public partial class YesNoWindow : Window
    {
        private readonly ISettingsService _settings;
        public bool Result { get; set; }
        public bool Register { get; set; }

        /// <summary>
        /// Color arguments must be strings BrushConverter accepts, such as a named color or a hex
        /// value; null or empty keeps the default background.
        /// </summary>
        internal YesNoWindow(ISettingsService settings, string caption, string text, string yes_text, string no_text, string register_text = null, string yes_color = null, string no_color = null)
        {
            _settings = settings;
            InitializeComponent();
            Title = _settings.LoyaltyName;

            LoyaltyTitle.Text = _settings.LoyaltyName;


            Result = false;
            Caption.Text = caption;
            Text.Text = text;
            yes_button.Content = yes_text;
            no_button.Content = no_text;

            var brushConverter = new BrushConverter();

            if (!string.IsNullOrEmpty(yes_color))
            {
                yes_button.Background = (Brush)brushConverter.ConvertFromString(yes_color);
            }

            if (!string.IsNullOrEmpty(no_color))
            {
                no_button.Background = (Brush)brushConverter.ConvertFromString(no_color);
            }

            if (register_text != null)
            {
                register_button.Content = register_text;
                register_button.Visibility = Visibility.Visible;
            }
            else
            {
                // With no register text its two grid columns collapse to zero width, so the hidden
                // button takes no space.
                col1.Width = new GridLength(0);
                col2.Width = new GridLength(0);
                register_button.Visibility = Visibility.Hidden;
            }


            Loaded += CardWindow_Loaded;
            // The focus handlers only log whether the window itself has focus.
            LostFocus += (object sender, RoutedEventArgs args) =>
            {
                PluginContext.Log.InfoFormat("LostFocus: {0}", IsFocused);
            };
            GotFocus += (object sender, RoutedEventArgs args) =>
            {
                PluginContext.Log.InfoFormat("GotFocus: {0}", IsFocused);
            };
            Title = _settings.LoyaltyName;
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.BringToFront(this);
            Activate();
        }

        /// <summary>
        /// Closes with Result false, the same outcome as closing the window any other way.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        private void OnButtonClose(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void Card_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Enter confirms as yes; it arrives as a bare carriage return.
            if (e.Text == "\r")
            {
                OnButtonClose(null, null);
            }
        }

        /// <summary>
        /// Register implies a yes, so the caller sees Result true with Register set.
        /// </summary>
        private void register_button_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Register = true;
            Close();
        }
    }
}
