/*
 * Exercises the GazeWallet plug-in through a StandInHost that loads the plug-in assembly, against
 * a local wallet service listening on a free port. Each test gets a fresh service, a fresh data
 * folder and an order of two Soup with Bread, one Tea and one zero-priced Water. That order totals
 * 800 (2×300 + 2×50 + 100 + 0). Client bindings are written straight into the plug-in's Storage.
 * Host actions such as the payment screen, closing the order or the menu button then drive the
 * plug-in, and the asserts read the order's payments or what the service received.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GazeWalletPlugin;
using Resto.Front.Api.GazeWalletPlugin.Properties;
using Resto.Front.Api.StandIn;
using Xunit;
using Client = Resto.Front.Api.GazeWalletPlugin.Client;
using Wallet = Resto.Front.Api.GazeWalletPlugin.GazeWallet;

namespace Plugins.Tests.GazeWallet
{
    public class GazeWalletPluginTests : IDisposable
    {
        private readonly Services.GazeWallet service = new Services.GazeWallet(Harness.FreePort());
        private readonly StandInHost host = new StandInHost(Harness.NewDataFolder()) { Pin = "YOUR_PIN" };
        private readonly Order order;

        public GazeWalletPluginTests()
        {
            // The plug-in reads its service address and PIN from the static Settings.Default,
            // which outlives each test, so every constructor points them at this test's service
            // and host before Start.
            Settings.Default.Url = "http://127.0.0.1:" + service.Port + "/";
            Settings.Default.Pin = host.Pin;
            // Each payment type carries the paymentSystemKey under which one of the plug-in's
            // payment systems registers. Cash has no key and serves as an ordinary payment.
            host.AddPaymentType("GazeWallet", paymentSystemKey: "GazeWallet");
            host.AddPaymentType("GazeWalletDiscount", paymentSystemKey: "GazeWalletDiscount");
            host.AddPaymentType("Cash");
            host.AddProduct("Soup", 300, "Kitchen");
            // Bread is a modifier of Soup, so adding two Soup with Bread puts 2×50 of Bread on top
            // of 2×300.
            host.AddModifier("Soup", "Bread", 50);
            host.AddProduct("Tea", 100, "Bar");
            host.AddProduct("Water", 0);
            host.Start(typeof(GazeWalletPlugin).Assembly);
            order = host.CreateOrder();
            host.AddItem(order, "Soup", 2, "Bread");
            host.AddItem(order, "Tea");
            host.AddItem(order, "Water");
        }

        public void Dispose()
        {
            // The host is disposed first, so the plug-in is stopped before the service it calls
            // goes away.
            host.Dispose();
            service.Dispose();
        }

        /// <summary>
        /// Stores a client binding for the test's order directly, skipping any service lookup. As
        /// the payment tests show, sum is the bonus payment the payment screen adds, and zero adds
        /// none.
        /// </summary>
        private void Bind(string type, string card, decimal sum)
        {
            Storage.AddData(new StorageData { order_id = order.Id, client = new Client { type = type, number = card }, sum = sum });
        }

        [Fact]
        public void MenuButtonSendsTheMenuTreeWithoutEmptyBranches()
        {
            // Tea is the Bar category's only product, so deactivating it must drop the whole Bar
            // branch. Water stays at the root and carries its caloricity of 5.
            host.Products.Single(p => p.Name == "Tea").IsActive = false;
            host.Products.Single(p => p.Name == "Water").FoodValueCaloricity = 5;
            host.PressButton("GazeWallet: Синхронизация меню");
            // Single asserts that the button sent exactly one menu.
            var menu = service.Menus.Single();
            Assert.Equal("Water", (string)menu["items"].Single()["name"]);
            Assert.Equal(5, (decimal)menu["items"].Single()["food_value"]["caloricity"]);
            var kitchen = menu["categories"].Single();
            Assert.Equal("Kitchen", (string)kitchen["name"]);
            Assert.Equal("Bread", (string)kitchen["items"].Single()["simpleModificators"].Single()["name"]);
        }

        [Fact]
        public void MenuButtonSendsARootProductThatHasACategory()
        {
            // A root product that has a category object still goes under the root items, not into
            // a category branch.
            host.Products.Single(p => p.Name == "Water").Category = new Entity { Name = "Drinks" };
            host.PressButton("GazeWallet: Синхронизация меню");
            Assert.Equal("Water", (string)service.Menus.Single()["items"].Single()["name"]);
        }

        /// <summary>
        /// Each row binds a card of the given type to the 800 order. BONUS_DISCOUNT expects the 100
        /// bonus plus a 40 discount payment, DISCOUNT expects 56, and a zero bonus adds no
        /// GazeWallet line.
        /// </summary>
        [Theory]
        [InlineData("BONUS_DISCOUNT", "1002", 100, "GazeWallet 100, GazeWalletDiscount 40")]
        [InlineData("BONUS", "1001", 100, "GazeWallet 100")]
        [InlineData("BONUS", "1001", 0, "")]
        [InlineData("DISCOUNT", "1003", 0, "GazeWalletDiscount 56")]
        public void PaymentScreenAddsTheBoundClientsBonusAndDiscount(string type, string card, decimal sum, string payments)
        {
            Bind(type, card, sum);
            host.NavigateToPayment(order);
            // Sums are formatted with 0.##, so 100.00 compares as 100 and a missing line leaves an
            // empty string.
            Assert.Equal(payments, string.Join(", ", order.PaymentList.Select(p => p.Type.Name + " " + p.Sum.ToString("0.##"))));
        }

        [Fact]
        public void PaymentScreenAddsTheWalletPaymentsOnceWhenVisitedAgain()
        {
            Bind("BONUS_DISCOUNT", "1002", 100);
            host.NavigateToPayment(order);
            // A second visit must not add the wallet payments again on top of those already on the
            // order.
            host.NavigateToPayment(order);
            Assert.Equal("GazeWallet 100, GazeWalletDiscount 40", string.Join(", ", order.PaymentList.Select(p => p.Type.Name + " " + p.Sum.ToString("0.##"))));
        }

        [Fact]
        public void PaymentScreenAuthenticatesByThePinSetting()
        {
            // Host and setting share a PIN other than the constructor's, so the payment appears
            // only if the plug-in uses the setting's value.
            host.Pin = Settings.Default.Pin = "2468";
            Bind("BONUS", "1001", 100);
            host.NavigateToPayment(order);
            Assert.Equal(100, order.PaymentList.Single().Sum);
        }

        [Fact]
        public void PaymentScreenAddsNothingWithoutABoundClient()
        {
            host.NavigateToPayment(order);
            Assert.Empty(order.PaymentList);
        }

        [Fact]
        public void StoppedPluginLeavesNoHandlersOrButton()
        {
            Bind("BONUS", "1001", 100);
            // Disposing the host stops the plug-in, after which the payment screen adds nothing
            // and no button caption remains.
            host.Dispose();
            host.NavigateToPayment(order);
            Assert.Empty(order.PaymentList);
            Assert.Empty(host.ButtonCaptions);
        }

        /// <summary>
        /// The whole 800 is paid in cash before closing. Spent is 700 (800 minus the 100 bonus) for
        /// BONUS and 660 (also minus the 40 discount) for BONUS_DISCOUNT. The bonuses and the
        /// DISCOUNT row's spent are read back from the service's record for each card.
        /// </summary>
        [Theory]
        [InlineData("BONUS", "1001", 100, 435, 700)]
        [InlineData("BONUS_DISCOUNT", "1002", 100, 233, 660)]
        [InlineData("DISCOUNT", "1003", 0, 0, 12744)]
        public void CashChequeReportsThePaymentByClientType(string type, string card, decimal sum, decimal bonuses, decimal spent)
        {
            Bind(type, card, sum);
            host.AddPayment(order, "Cash", 800);
            host.CloseOrder(order);
            Assert.Equal(bonuses, service.Clients[card].bonuses);
            Assert.Equal(spent, service.Clients[card].spent);
        }

        [Theory]
        [InlineData("GazeWallet")]
        [InlineData("GazeWalletDiscount")]
        public void PaymentSystemsRefuseManualAddingAndReturns(string type)
        {
            // Both wallet payment types refuse a manual add with this message and a return with
            // the next one, and the failed add leaves the payment list empty.
            Assert.Equal("Данный тип оплаты нельзя добавлять вручную", Assert.Throws<PaymentActionFailedException>(() => host.AddPayment(order, type, 10)).Message);
            // The return is tried with a detached item, because no wallet payment can be added to
            // the order by hand.
            var item = new PaymentItem { Sum = 10, Type = host.PaymentTypes.First(t => t.Name == type) };
            Assert.Equal("Невозможно провести возврат", Assert.Throws<PaymentActionFailedException>(() => host.ReturnPayment(order, item)).Message);
            Assert.Empty(order.PaymentList);
        }

        [Fact]
        public void ClientBindingFindsTheClientAndTheBonusesAllowed()
        {
            var client = Wallet.GetClient("1001");
            Assert.Equal("BONUS", client.type);
            // The service allows 400 bonuses against this order's 800 total and its flat product
            // list.
            Assert.Equal(400, Wallet.BonusCalc(client.number, order.ResultSum, GazeWalletPlugin.GetProducts(order)).max_bonuses_to_spent);
            // An unknown card makes GetClient throw a plain Exception whose message contains the
            // not-found text.
            Assert.Contains("Клиент не найден", Assert.Throws<Exception>(() => Wallet.GetClient("9999")).Message);
        }

        [Fact]
        public void ProductsAreSentFlatWithoutFreeLines()
        {
            // The modifier becomes its own line with the Soup quantity of 2, and the zero-priced
            // Water is left out.
            Assert.Equal(new[] { "Soup 2x300", "Bread 2x50", "Tea 1x100" }, GazeWalletPlugin.GetProducts(order).Select(p => $"{p.title} {p.count}x{p.unit_cost}"));
        }
    }
}
