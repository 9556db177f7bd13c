/*
 * Lets the cashier look up a bonus card for the order on screen. Show binds the window to an order
 * and clears both fields. The button sends the trimmed number to CardClient.LoadCard, which also
 * caches a found card for that order, and then shows the holder and number, a not-found text, or
 * the error message.
 */
using System;
using System.Windows;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.ElveZo
{
    public partial class CardButton : Window
    {
        private IOrder order;

        public CardButton()
        {
            InitializeComponent();
            // Closed by the cashier it only hides, so the next order screen can show it again.
            Closing += (sender, e) => { e.Cancel = true; Hide(); };
        }

        public void Show(IOrder order)
        {
            this.order = order;
            CardNumber.Text = "";
            Info.Text = "";
            Show();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var card = CardClient.LoadCard(order.Id, CardNumber.Text.Trim());
                Info.Text = card == null ? "Карта не найдена" : $"{card.Holder} {card.CardNumber}";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                Info.Text = ex.Message;
            }
        }
    }
}
