/*
 * Shows a customer's full name, phone, first discount card number, rank and balance in a WPF
 * window, and for an order it also lets the cashier pick an action. The two public constructors
 * both chain into the private one, which fills the info text. The order constructor then appends
 * the order number and the amount available for write-off, and prefills the write-off box with
 * that amount. The customer-only constructor hides the order panel and all action buttons, so only
 * Cancel is left. Every button handler sets Actions before closing, and the caller reads Actions
 * and WriteOff once the window has closed.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.MindBoxPlugin.Properties;
using Resto.Front.Api.UI;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Resto.Front.Api.MindBoxPlugin
{
    public enum Actions
    {
        WriteOff,
        Clear,
        Cancel,
        Accrue
    }

    /// <summary>
    /// Shows the customer and the balance. Opened for an order, it also offers a write-off, accrual
    /// or clearing the customer from the order; the choice is read from Actions and WriteOff.
    /// </summary>
    public partial class UserWindow : Window
    {
        private readonly IViewManager vm;

        /// <summary>
        /// Starts as Cancel, so a window closed without pressing any button still reports Cancel.
        /// </summary>
        public Actions Actions { get; private set; } = Actions.Cancel;

        /// <summary>
        /// Stays 0 unless WriteOff_Click parses a valid amount.
        /// </summary>
        public decimal WriteOff { get; private set; }

        public UserWindow(StorageData data, IOrder order, IViewManager vm) : this(data.customer, data.balances, vm)
        {
            // Takes the bonus info whose balance type system name equals the balance_name setting;
            // any missing link in the chain, or no match, gives 0.
            var available = data.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids?.systemName == Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? 0;
            InfoText.Text += $"\nЗаказ: {order?.Number}\nДоступно к списанию: {available}";
            // Written with the invariant culture so the box shows a dot separator, which
            // WriteOff_Click parses back after turning commas into dots.
            WriteOffBox.Text = available.ToString(CultureInfo.InvariantCulture);
        }

        public UserWindow(CustomerResponse response, IViewManager vm) : this(response.customer, response.balances, vm)
        {
            OrderPanel.Visibility = WriteOffButton.Visibility = AccrueButton.Visibility = ClearButton.Visibility = Visibility.Collapsed;
        }

        private UserWindow(Customer customer, List<Balance> balances, IViewManager vm)
        {
            InitializeComponent();
            this.vm = vm;
            // Prefers the balance named in settings and falls back to the first one; a null or
            // empty list leaves the balance line blank.
            var balance = balances?.FirstOrDefault(x => x.systemName == Settings.Default.balance_name) ?? balances?.FirstOrDefault();
            InfoText.Text = $"{customer?.lastName} {customer?.firstName} {customer?.middleName}\nТелефон: {customer?.mobilePhone}\n" +
                $"Карта: {customer?.discountCards?.FirstOrDefault()?.ids?.number}\nУровень: {customer?.customFields?.rank}\nБаланс: {balance?.available}";
        }

        private void WriteOff_Click(object sender, RoutedEventArgs e)
        {
            // Commas become dots so "12,5" and "12.5" both parse as 12.5; text that is not a
            // number, or a negative amount, shows a popup and keeps the window open.
            if (!decimal.TryParse(WriteOffBox.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var sum) || sum < 0)
            {
                vm?.ShowOkPopup("Mindbox", "Некорректная сумма");
                return;
            }
            WriteOff = sum;
            Close(Actions.WriteOff);
        }

        private void Accrue_Click(object sender, RoutedEventArgs e) => Close(Actions.Accrue);

        private void Clear_Click(object sender, RoutedEventArgs e) => Close(Actions.Clear);

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close(Actions.Cancel);

        /// <summary>
        /// Sets Actions before calling the window's own Close, so the choice is already stored when
        /// the dialog returns to the caller.
        /// </summary>
        private void Close(Actions action)
        {
            Actions = action;
            Close();
        }
    }
}
