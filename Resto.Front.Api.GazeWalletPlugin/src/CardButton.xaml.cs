using System;
using System.Windows;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.GazeWalletPlugin
{
    /// <summary>
    /// Shown on the order screen: finds the wallet client by card number, asks the service how
    /// many bonuses the order allows and binds the client to the order in Storage.
    /// </summary>
    public partial class CardButton : Window
    {
        private Guid orderId;

        public CardButton()
        {
            InitializeComponent();
            // Closed by the cashier it only hides, so the next order screen can show it again.
            Closing += (sender, e) => { e.Cancel = true; Hide(); };
        }

        public void OrderScreen(IScreen screen)
        {
            if (screen is IOrderEditScreen edit)
            {
                orderId = edit.Order.Id;
                Number.Text = "";
                Result.Text = "";
                Show();
            }
            else
            {
                Hide();
            }
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                Client client = GazeWallet.GetClient(Number.Text);
                StorageData data = new StorageData { order_id = order.Id, client = client };
                if (client.type == "BONUS" || client.type == "BONUS_DISCOUNT")
                {
                    BonusCalcResponse calc = client.type == "BONUS"
                        ? GazeWallet.BonusCalc(client.number, order.ResultSum, GazeWalletPlugin.GetProducts(order))
                        : GazeWallet.BonusDiscountCalc(client.number, order.ResultSum, GazeWalletPlugin.GetProducts(order));
                    data.sum = calc.max_bonuses_to_spent;
                }
                Storage.AddData(data);
                Storage.Save();
                Result.Text = $"{client.name}: бонусов {client.bonuses}, к списанию {data.sum}";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                Result.Text = ex.Message;
            }
        }
    }
}
