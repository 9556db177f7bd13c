/*
 * A WPF dialog that collects one customer identifier, either typed on a NumberWindow keypad or
 * scanned as keyboard text, and looks up member details with it. The constructor shows or hides
 * each identifier field and sets titles and the phone prefix from ISettingsService. Keypad entry
 * goes through TextGotFocus, while scanned characters are buffered in OnTextInput and HandleTrack
 * routes them by length; both paths end in SearchAsync. SearchAsync builds the request, using a
 * purchase from Order when it is set, then records State and Result and closes the window, so
 * callers read State, Result and Customer after the dialog returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Extensions;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// Interaction logic for FindCard.xaml
    /// </summary>
    public partial class FindCard : Window
    {
        private readonly ISettingsService _settings;
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;

        internal FindCard(
            ISettingsService settings,
            IGarvoliaService garvolia,
            IPurchaseBuilder purchaseBuilder)
        {
            _settings = settings;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;

            InitializeComponent();

            Loaded += CardWindow_Loaded;

            // Each setting shows or collapses a field together with its label and frame; Collapsed
            // also frees the layout space.
            appClientId.Visibility = appClientIdLabel.Visibility = appClientIdRect.Visibility = _settings.ShowAppClientIdField ? Visibility.Visible : Visibility.Collapsed;
            memberId.Visibility = memberIdLabel.Visibility = memberIdRect.Visibility = _settings.ShowMemberIdField ? Visibility.Visible : Visibility.Collapsed;
            customIdentifier.Visibility = customIdentifierLabel.Visibility = customIdentifierRect.Visibility = _settings.ShowCustomIdentifierField ? Visibility.Visible : Visibility.Collapsed;
            phoneNumber.Visibility = phoneNumberLabel.Visibility = phoneNumberRect.Visibility = _settings.ShowPhoneNumber ? Visibility.Visible : Visibility.Collapsed;

            phoneDescription.Text = _settings.PhoneDescription;
            if (_settings.ShowPhoneNumber)
            {
                // The prefix is prefilled only when the phone field is shown. SearchAsync sends a
                // phone value of three characters or fewer as null, so a short prefix left alone
                // is not sent.
                phoneNumber.Text = _settings.PhonePrefix;
            }

            // The OK button stays hidden until an entered value passes CheckPattern.
            this.okButton.Visibility = Visibility.Hidden;
            this.Title = _settings.LoyaltyName;
            LoyaltyTitle.Text = _settings.LoyaltyName;
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Brings the dialog in front of other windows once it is laid out.
            WindowHelper.BringToFront(this);
            Activate();
        }

        private async void TextGotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            textBox.Foreground = Brushes.Black;
            PluginContext.Log.Info(textBox.Name);
            // Moves focus in the text box's focus scope to its nearest focusable ancestor, or to
            // null if there is none, so the box itself is not left focused.
            FrameworkElement parent = textBox.Parent as FrameworkElement;
            while (parent != null && !parent.Focusable)
            {
                parent = parent.Parent as FrameworkElement;
            }
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(textBox), parent);

            if (textBox != null)
            {
                if (!textBox.IsReadOnly)
                {
                    // Only the phone field passes PhoneDescription to the keypad; every field
                    // passes its current text as the starting value.
                    var window = new NumberWindow(_settings, textBox == phoneNumber ? _settings.PhoneDescription : "", default_text: textBox.Text);
                    window.ShowDialog();
                    var number = window.Number;
                    // A null result from the keypad leaves all fields unchanged.
                    if (number != null)
                    {
                        // All four fields are cleared, so the request carries only the identifier
                        // just entered.
                        phoneNumber.Text = "";
                        memberId.Text = "";
                        appClientId.Text = "";
                        customIdentifier.Text = "";
                        textBox.Text = number;

                        // CheckPattern tests only phoneNumber. A value entered in another field
                        // leaves the phone empty, so the check passes.
                        if (!CheckPattern())
                        {
                            okButton.Visibility = Visibility.Hidden;
                            return;
                        }

                        if (!string.IsNullOrEmpty(textBox.Text))
                        {
                            okButton.Visibility = Visibility.Visible;
                            // The search starts at once, and SearchAsync closes the window when it
                            // finishes.
                            await SearchAsync();
                        }
                        else
                        {
                            okButton.Visibility = Visibility.Hidden;
                        }
                    }
                }
            }
        }

        public StateType State { get; set; }
        public IOrder Order { get; set; }
        public MemberDetailsResponse Result { get; set; }
        public Customer Customer { get; private set; }

        public string Track { get; private set; }

        /// <summary>
        /// Scanner input is gathered here. started marks a read in progress, and end is the line
        /// terminator, of which only the first character is compared.
        /// </summary>
        readonly StringBuilder buffer = new StringBuilder();
        bool started;
        private static readonly string end = Environment.NewLine;

        private void OnTextInput(object sender, TextCompositionEventArgs args)
        {
            PluginContext.Log.InfoFormat("Text: {0}", args.Text);
            if (!started)
            {
                this.started = true;
                this.buffer.Clear();

                // Starts a one-second timeout. If no terminator arrives in time, whatever has been
                // buffered becomes the track. If the terminator already cleared started, the
                // timeout does nothing.
                Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(1000);
                    if (this.started)
                    {
                        // This runs on the window's dispatcher thread, like the keystrokes, so
                        // buffer, started and Track are never touched by two threads at once.
                        this.Track = this.buffer.ToString();

                        if(!string.IsNullOrEmpty(this.Track))
                        {
                            this.started = false;
                            HandleTrack();
                        }
                        else
                        {
                            this.Track = null;
                        }
                    }
                });

            }

            // The first character of NewLine ends the read immediately without waiting for the
            // timeout.
            if (args.Text == end[0].ToString())
            {
                this.started = false;
                this.Track = this.buffer.ToString();
                HandleTrack();

                return;
            }

            this.buffer.Append(args.Text);
        }

        /// <summary>
        /// Routes a scanned value by its length. "1234" goes to appClientId, a value of five or
        /// more characters goes to phoneNumber, and one to three characters produce a warning. Each
        /// route searches only when its field is enabled.
        /// </summary>
        private void HandleTrack()
        {
            PluginContext.Log.InfoFormat("Track '{0}'", this.Track);

            if (Track == null)
                return;

            // 4 - smart card
            if (Track.Length == 4)
            {
                if (_settings.ShowAppClientIdField)
                {
                    Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        appClientId.Text = this.Track;
                        await this.SearchAsync();
                    });
                }
                return;
            }

            if (Track.Length > 4)
            {
                if (_settings.ShowPhoneNumber)
                {
                    Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        this.phoneNumber.Text = this.Track;
                        await this.SearchAsync();
                    });
                }
                return;
            }

            PluginContext.Operations.AddWarningMessage("Incorrect qr length", "Garvolia");
        }

        /// <summary>
        /// An empty phone passes and shows OK. Otherwise the configured pattern is anchored: any ^
        /// or $ at its ends is stripped and the pattern is wrapped again, so "^7\d{10}" becomes
        /// "^7\d{10}$" and must match the whole text. An empty pattern passes without changing the
        /// button.
        /// </summary>
        public bool CheckPattern()
        {
            if (string.IsNullOrEmpty(phoneNumber.Text))
            {
                okButton.Visibility = Visibility.Visible;
                return true;
            }
            PluginLog.DebugInfo(PluginContext.Log, $"Checking {phoneNumber.Text} with regex {_settings.PhonePattern}");
            string pattern = _settings.PhonePattern;
            if (!string.IsNullOrEmpty(pattern))
            {
                pattern = "^" + pattern.Trim(new[] { '^', '$' }) + "$";
            }
            else
            {
                return true;
            }
            var reg = new Regex(pattern);

            if (!reg.Match(phoneNumber.Text).Success)
            {
                PluginLog.DebugInfo(PluginContext.Log, "Match not success");
                error.Content = "Phone doesnt match pattern " + _settings.PhonePattern;
                okButton.Visibility = Visibility.Hidden;
                return false;
            }

            PluginLog.DebugInfo(PluginContext.Log, "Match success");
            okButton.Visibility = Visibility.Visible;
            error.Content = "";
            return true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // Marks the dialog as dismissed so the caller can tell a cancel from a lookup.
            State = StateType.Close;
            Close();
        }

        private async Task SearchAsync()
        {
            // Empty fields become null, so only filled identifiers are sent.
            Customer = new Customer
            {
                phoneNumber = string.IsNullOrEmpty(phoneNumber.Text) || phoneNumber.Text.Length <= 3 ? (string)null : phoneNumber.Text,
                appClientId = string.IsNullOrEmpty(appClientId.Text) ? (string)null : appClientId.Text,
                customIdentifier = string.IsNullOrEmpty(customIdentifier.Text) ? (string)null : customIdentifier.Text,
                memberId = string.IsNullOrEmpty(memberId.Text) ? (string)null : memberId.Text
            };
            var request = new MemberDetailsRequest
            {
                customer = Customer,
                purchase = Order != null ? _purchaseBuilder.GetPurchase(Order, null) : null
            };
            // The lookup runs on a worker thread, so the dialog stays responsive while the request
            // is made.
            var response = await Task.Run(() => _garvolia.GetMemberDetails(request));

            // A null response or any status other than "ok" is recorded as StateType.Error, with
            // the response kept in Result.
            if (response?.status == "ok")
            {
                State = StateType.ClientFound;
                this.Result = response;
                // The membership's customer is replaced with the identifiers that were used for
                // the query.
                this.Result.membership.customer = this.Customer;
            }
            else
            {
                State = StateType.Error;
                Result = response;
            }
            // The window closes whether or not the lookup succeeded. The outcome is read from
            // State.
            Close();
        }
        /// <summary>
        /// The OK button handler repeats the search with the values currently in the fields.
        /// </summary>
        private async void Search(object sender, RoutedEventArgs e)
        {
            await SearchAsync();
        }
    }

}
