/*
 * Runs the step-by-step loyalty payment for an order across one or more memberships, one
 * membership at a time. The constructor picks a starting membership and calls Init, which shows
 * its details and works out the largest amount it may pay. The keypad and text handlers keep the
 * typed amount within that limit. Payment records a paid or skipped entry in Payments and saves
 * the list to storage. Next then moves to the first membership without an entry, or closes with
 * State set to Payment once every membership has one.
 */
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Api.LanleRa
{
    public partial class PaymentScreen : Window
    {
        private readonly ISettingsService _settings;
        private readonly IStorageService _storage;
        private readonly IBonusPaymentService _bonusPayment;
        private readonly IGarvoliaOperationsService _garvoliaOps;
        private IOrder order;

        /// <summary>
        /// All memberships on the order; Next walks this list in order and picks the first one with
        /// no entry in Payments.
        /// </summary>
        private List<Membership> infos;
        private Membership info;
        /// <summary>
        /// Upper bound for the typed amount, recomputed by Init for each membership and used by
        /// Card_TextChanged to clamp input.
        /// </summary>
        private decimal max;

        public StateType State { get; set; }

        public decimal Amount { get; set; }

        public List<PaymentResponse> Payments { get; set; } = new List<PaymentResponse>();


        internal PaymentScreen(ISettingsService settings, IStorageService storage, IBonusPaymentService bonusPayment, IGarvoliaOperationsService garvoliaOps, List<Membership> infos, IOrder order, IViewManager vm)
        {
            _settings = settings;
            _storage = storage;
            _bonusPayment = bonusPayment;
            _garvoliaOps = garvoliaOps;
            this.order = order;
            this.infos = infos;

            // The membership already flagged main goes first; otherwise the first in the list is
            // chosen and flagged.
            var main = infos.FirstOrDefault(a => a.main)
                    ?? infos.FirstOrDefault();

            main.main = true;
            _storage.UpdateMembershipData(order.Id);
            info = main;
            InitializeComponent();
            Title = _settings.LoyaltyName;

            Loaded += CardWindow_Loaded;
            Init();
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.BringToFront(this);
            Activate();
        }


        public void Init()
        {

            info.FillDisplayControls(member_fio, member_id, member_birthday, member_bonus, member_credit, member_state, member_tags);
            if (info.pointsBalance.usedByPayment)
            {
                pay_type.Text = "Point";
            }
            else
            {
                pay_type.Text = "Credit";
            }

            // The ?? binds looser than the minus, so a stored info.Amount wins outright;
            // otherwise, for example, a 100 total with 30 already on the order and 20 in Payments
            // gives 50.
            max = info.Amount ?? order.ResultSum - (order.Payments.Sum(a => a.Sum) + Payments.Sum(a => a.amount));

            // Nothing is left to pay, so the window ends as a payment rather than a cancel.
            if (max <= 0)
            {
                State = StateType.Payment;
                Close();
            }
            amount.Text = max.ToString("#.00");
        }

        /// <summary>
        /// Cleans and clamps whatever is typed or added by the keypad; each assignment to
        /// amount.Text raises this handler again on the new text.
        /// </summary>
        private void Card_TextChanged(object sender, TextChangedEventArgs e)
        {
            amount.Text = Clean(amount.Text);
            // A number ending in the decimal separator is still being typed, so it is left
            // unparsed; repeated trailing separators are cut down to one, for example "12.."
            // becomes "12.".
            if (amount.Text.EndsWith(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
            {
                amount.Text = amount.Text.TrimEnd(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0]) + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                return;
            }
            else
            {
                if (decimal.TryParse(amount.Text, out decimal parsedAmount))
                {
                    // Anything above the limit is replaced by it, so typing 75 with a limit of 50
                    // shows 50.
                    if (parsedAmount > max)
                    {
                        parsedAmount = max;
                    }

                    parsedAmount = decimal.Round(parsedAmount, 2);

                    // A zero typed with decimals, such as "0.0", is kept as typed so an amount
                    // below one can still be entered.
                    if (parsedAmount == 0 && !amount.Text.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
                    {
                        amount.Text = "0";
                    }
                    else
                    {
                        amount.Text = parsedAmount.ToString();
                    }

                    // Keeps the caret at the end so further digits append.
                    amount.SelectionStart = amount.Text.Length;

                }
                else
                {
                    // Text that is not a number is reset to zero.
                    amount.Text = "0";
                }
            }
            pay_button.IsEnabled = amount.Text.Length > 0;

        }

        private string Clean(string text)
        {
            return text.Replace("+", "");
        }

        private void DigitButton_Click(object sender, RoutedEventArgs e)
        {
            amount.Text += (sender as Button).Tag?.ToString();
            amount.SelectionStart = amount.Text.Length;
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            amount.Text = "";
            amount.SelectionStart = amount.Text.Length;
        }

        private void ButtonDotClick(object sender, RoutedEventArgs e)
        {
            amount.Text += CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            amount.SelectionStart = amount.Text.Length;
        }

        /// <summary>
        /// If any membership already has a payment or skip recorded, the caller is told Payment so
        /// that those entries are not lost.
        /// </summary>
        private void CancelCLick(object sender, RoutedEventArgs e)
        {
            if (Payments.Count > 0)
            {
                State = StateType.Payment;
                Close();
            }
            else
            {
                State = StateType.Close;
                Close();
            }
        }

        /// <summary>
        /// Lets the cashier switch to another stored client; the choice is passed to the Garvolia
        /// service and the screen is rebuilt for it.
        /// </summary>
        private void ChangeMember(object sender, RoutedEventArgs e)
        {
            var window = new ChooseGuest(_settings, _storage.GetData(order.Id).clients);
            window.ShowDialog();
            if (window.State == StateType.ClientFound)
            {
                _garvoliaOps.SelectMember(order, window.Selected.phoneNumber);
                info = window.Selected;
                Init();
            }
        }

        [SuppressMessage("Usage", "VSTHRD100:Избегайте использования асинхронных методов void", Justification = "<Ожидание>")]
        private async void Payment(object sender, RoutedEventArgs e)
        {
            pay_button.IsEnabled = false;
            try
            {
                // Throws on text that is not a number; the catch below shows that as an error
                // message.
                var parsedAmount = decimal.Parse(amount.Text);
                info.Amount = parsedAmount;

                // A zero amount counts as a deliberate skip, so the membership gets an entry and
                // Next does not offer it again.
                if (parsedAmount == 0)
                {

                    Payments.RemoveAll(a => a.phoneNumber == info.phoneNumber);
                    Payments.Add(new PaymentResponse() { phoneNumber = info.phoneNumber, skip = true, amount = 0 });

                    Next();
                    return;
                }

                // A first attempt is made without a code; if it is not "ok", the error is shown
                // and the cashier is asked for a verification code for one retry.
                var pay = await _bonusPayment.PayAsync(info, order, parsedAmount);

                if (pay.status != "ok")
                {
                    PluginContext.Operations.AddErrorMessage(pay.errors?.FirstOrDefault()?.message ?? "error", "Garvolia");

                    var numberWindow = new NumberWindow(_settings, "Enter verification code");
                    numberWindow.ShowDialog();
                    pay = await _bonusPayment.PayAsync(info, order, parsedAmount, numberWindow.Number);

                    if (pay.status != "ok")
                    {
                        PluginContext.Operations.AddErrorMessage(pay.errors?.FirstOrDefault()?.message ?? "error", "Garvolia");
                        // A second failure leaves Payments unchanged, so the same membership stays
                        // on screen.
                        return;
                    }
                }

                // Any earlier entry for this phone number is replaced, so each membership has at
                // most one entry.
                Payments.RemoveAll(a => a.phoneNumber == info.phoneNumber);
                pay.phoneNumber = info.phoneNumber;
                pay.amount = parsedAmount;

                Payments.Add(pay);
                // The whole list is saved, not just the new entry.
                _storage.AddPayment(order.Id, Payments);
                Next();
            }
            catch (Exception ex)
            {
                // An async void handler must not let a failed call escape to the application.
                PluginContext.Log.Error(ex.ToString());
                PluginContext.Operations.AddErrorMessage(ex.Message, "Garvolia");
            }
            finally
            {
                pay_button.IsEnabled = true;
            }
        }

        private void Next()
        {
            // A membership is finished once any entry, paid or skipped, has its phone number.
            info = infos.FirstOrDefault(a => Payments.FirstOrDefault(b => b.phoneNumber == a.phoneNumber) == null);
            if (info != null)
            {
                info.main = true;
                _storage.UpdateMembershipDataByPhone(order.Id, info.phoneNumber);
                Init();
            }
            else
            {
                State = StateType.Payment;
                Close();
            }
        }
    }
}
