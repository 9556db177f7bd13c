using System;
using System.Windows;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Bonuses to write off (tab 0) or a promocode (tab 1) for the order; Apply recalculates the
    /// order and leaves the result in Response, or shows the refusal (kept in ErrorMessage).
    /// </summary>
    public partial class BonusWindow : Window
    {
        private readonly CloudData data;
        private readonly Guid orderId;

        public bool Search { get; private set; }

        public PurchaseResponse Response { get; private set; }

        public string ErrorMessage { get; private set; }

        public BonusWindow(CloudData data, int tab, Guid orderId, IViewManager viewManager)
        {
            InitializeComponent();
            this.data = data;
            this.orderId = orderId;
            Tabs.SelectedIndex = tab;
            ClientText.Text = data?.client?.fullName ?? data?.client?.phoneNumber ?? "Клиент не выбран";
            AvailableText.Text = "Доступно для списания: " + (data?.purchase?.calculationResult?.bonuses?.maxToApply ?? 0);
        }

        private void ApplyBonus_Click(object sender, RoutedEventArgs e)
        {
            Recalculate(string.IsNullOrEmpty(Card.Text) ? 0 : int.Parse(Card.Text), data.promocode);
        }

        private void ApplyPromocode_Click(object sender, RoutedEventArgs e)
        {
            Recalculate(data.bonus, Promocode.Text);
        }

        // A refusal is shown and the window stays open, so the cashier can correct the amount or
        // the code, or cancel.
        private void Recalculate(int bonus, string promocode)
        {
            ErrorMessage = Storage.Recalculate(orderId, data, bonus, promocode);
            ErrorText.Text = ErrorMessage ?? "";
            if (ErrorMessage != null)
                return;
            Response = Storage.GetData(orderId).purchase;
            Close();
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            Search = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
