using System;
using System.Windows;
using Resto.Front.Api.GarvaVex.Helpers;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Bonuses to write off (tab 0) or a promocode (tab 1) for the order; Apply recalculates the
    /// order and leaves the result in Response, or the refusal in ErrorMessage.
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
            data.bonus = string.IsNullOrEmpty(Card.Text) ? 0 : int.Parse(Card.Text);
            Recalculate();
        }

        private void ApplyPromocode_Click(object sender, RoutedEventArgs e)
        {
            data.promocode = Promocode.Text;
            Recalculate();
        }

        private void Recalculate()
        {
            var result = TorvazaHelper.SendPurchase(PluginContext.Operations.GetOrderById(orderId), data.client, data);
            var purchase = result?.purchase;
            if (purchase == null)
                ErrorMessage = "Сервис недоступен";
            else if (purchase.errorCode != null)
                ErrorMessage = purchase.hint ?? purchase.description;
            else if (!string.IsNullOrEmpty(data.promocode) && purchase.calculationResult?.promocode?.applied == false)
                ErrorMessage = purchase.calculationResult.promocode.error?.description ?? "Промокод не применен";
            else
            {
                Response = purchase;
                Storage.SetPurchase(orderId, purchase, data.promocode, data.bonus);
            }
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
