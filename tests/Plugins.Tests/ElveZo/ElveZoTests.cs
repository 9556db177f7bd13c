/*
 * Drives the ElveZo plugin end to end. A StandInHost loads it with settings that point its local
 * XML API at one free port and its card calls at a CardService on another. Each test then either
 * posts RK7Query documents to that API or plays order events on the host. It checks the order, the
 * plugin's static Data and Payments maps keyed by order Id, and the checks and card balances the
 * service records. The fixture order holds two Суп with Сметана, 2 × (300 + 50) = 700, which the
 * XML side reports in hundredths as 70000.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Resto.Front.Api.StandIn;
using Xunit;
using CardClient = Resto.Front.Api.ElveZo.CardClient;
using CardService = Services.ElveZo;
using Plugin = Resto.Front.Api.ElveZo.ElveZo;
using Settings = Resto.Front.Api.ElveZo.Properties.Settings;

namespace Plugins.Tests.ElveZo
{
    public class ElveZoTests : IDisposable
    {
        private readonly StandInHost host = new StandInHost(Harness.NewDataFolder());
        private readonly CardService service = new CardService(Harness.FreePort());
        private readonly Order order;

        public ElveZoTests()
        {
            // Settings.Default is process-wide, so every test's constructor rewrites it; xUnit
            // builds a fresh instance per test and runs one class's tests one at a time. All of it
            // is written before host.Start so it is in place when the plugin is loaded.
            Settings.Default.port = Harness.FreePort();
            Settings.Default.callback = $"http://127.0.0.1:{service.Port}/";
            Settings.Default.default_pin = host.Pin;
            Settings.Default.payment_type = "Бонусы";
            Settings.Default.restaurant_code = "77";
            // These names must match payment_type above and the Discount of card 200, since the
            // tests look both up by name.
            host.AddPaymentType("Бонусы");
            host.AddDiscountType("Карта 10", 10);
            host.AddProduct("Суп", 300);
            host.AddModifier("Суп", "Сметана", 50);
            host.Start(typeof(Plugin).Assembly);
            order = host.CreateOrder(5, 2);
            host.AddItem(order, "Суп", 2, "Сметана");
            // Card sums are in hundredths: 100000 covers the 700 order, card 200 carries only a
            // discount, and card 300 has funds but is Locked.
            service.Cards["100"] = new CardService.Card { Number = "100", Holder = "Иван", Summa = 100000 };
            service.Cards["200"] = new CardService.Card { Number = "200", Holder = "Пётр", Discount = "Карта 10" };
            service.Cards["300"] = new CardService.Card { Number = "300", Holder = "Анна", Summa = 50000, Locked = true };
        }

        public void Dispose()
        {
            host.Dispose();
            service.Dispose();
        }

        /// <summary>
        /// Posts the body with WebClient and parses the reply as XML, so a reply that is not XML
        /// makes the test throw rather than fail an assert.
        /// </summary>
        private XElement Query(string body) =>
            XElement.Parse(new WebClient().UploadString($"http://127.0.0.1:{Settings.Default.port}/", body));

        /// <summary>
        /// Wraps one RK7CMD; RefName carries the PIN for CheckPin and the reference name for
        /// GetRefData.
        /// </summary>
        private XElement Query(string cmd, string inner, string refName = "") =>
            Query($"<RK7Query><RK7CMD CMD=\"{cmd}\" RefName=\"{refName}\">{inner}</RK7CMD></RK7Query>");

        [Fact]
        public void LocalApiListsGetsAndDiscountsOrders()
        {
            Assert.Equal("Ok", (string)Query("GetSystemInfo", "").Attribute("Status"));
            var visit = Query("GetOrderList", "").Element("Visit");
            Assert.Equal(order.Id.ToString(), (string)visit.Attribute("guid"));
            // 70000 is the 700 order in hundredths.
            Assert.Equal("70000", (string)visit.Element("Orders").Element("Order").Attribute("OrderSum"));

            // Here the guid goes in braces, while SaveOrder below sends it bare; the test expects
            // both forms to name the order.
            var dishes = Query("GetOrder", $"<Order guid=\"{{{order.Id}}}\"/>").Element("Order").Element("Session").Elements("Dish").ToList();
            Assert.Equal(new[] { "Суп", "Сметана" }, dishes.Select(d => (string)d.Attribute("name")));
            // 60000 is the two Суп at 300 each; Сметана comes back as its own Dish.
            Assert.Equal("60000", (string)dishes[0].Attribute("amount"));

            var saved = Query("SaveOrder", $"<Order guid=\"{order.Id}\"/><Session><Discount code=\"Карта 10\"/></Session>");
            Assert.Equal("Ok", (string)saved.Attribute("Status"));
            // Карта 10 takes 10% off: 700 − 70 = 630.
            Assert.Equal(630m, order.ResultSum);
        }

        [Fact]
        public void LocalApiChecksPinListsEmployeesAndAnswersErrors()
        {
            var pin = Query("CheckPin", "", host.Pin);
            Assert.Equal(host.Cashier.Id.ToString(), (string)pin.Element("Order").Attribute("WaiterID"));
            var wrongPin = Query("CheckPin", "", "0000");
            // A wrong PIN answers Status "Error" with no Order element.
            Assert.Equal("Error", (string)wrongPin.Attribute("Status"));
            Assert.Null(wrongPin.Element("Order"));

            var employees = Query("GetRefData", "", "EMPLOYEES").Element("RK7Reference");
            Assert.Equal("Cashier", (string)employees.Element("Items").Element("Item").Attribute("Name"));

            // Here the status is lowercase "error", unlike the wrong PIN's "Error"; the asserts
            // compare case-sensitively.
            Assert.Equal("error", (string)Query("GetRefData", "", "MENU").Attribute("Status"));
            Assert.Equal("error", (string)Query("not xml").Attribute("Status"));
            // An unknown discount name comes back in ErrorText and leaves the order without
            // discounts.
            var unknownDiscount = Query("SaveOrder", $"<Order guid=\"{order.Id}\"/><Session><Discount code=\"Нет такой\"/></Session>");
            Assert.Equal("Не найдена скидка Нет такой", (string)unknownDiscount.Attribute("ErrorText"));
            Assert.Empty(order.DiscountList);
        }

        [Fact]
        public void CardEntryLoadsTheCardForTheOrder()
        {
            // An unknown number gives null and leaves nothing in Plugin.Data for the order.
            Assert.Null(CardClient.LoadCard(order.Id, "999"));
            Assert.False(Plugin.Data.ContainsKey(order.Id));
            Assert.Equal("Иван", CardClient.LoadCard(order.Id, "100").Holder);
            // Summa is kept as the service sent it, a string in hundredths.
            Assert.Equal("100000", Plugin.Data[order.Id].Summa);
        }

        [Fact]
        public void BillAddsTheCardDiscount()
        {
            CardClient.LoadCard(order.Id, "200");
            // Printing the bill applies card 200's discount, records its 70 (10% of 700) in
            // Payments and drops the card from Data.
            host.PrintBill(order);
            Assert.Equal("Карта 10", order.DiscountList.Single().DiscountType.Name);
            Assert.Equal(70m, Plugin.Payments[order.Id].sum);
            Assert.False(Plugin.Data.ContainsKey(order.Id));
        }

        [Fact]
        public void BillRecordsTheCardDiscountAddedAfterTheOrderWasHandedOver()
        {
            CardClient.LoadCard(order.Id, "200");
            // the host hands its handlers the order as it stood, without the discount they add
            ((Plugin)host.Plugin).BeforeBill(new Order { Id = order.Id }, host);
            // The handed order carries only the Id, yet 70 is expected, so the test relies on the
            // sum being worked from the order the host holds under that Id.
            Assert.Equal(70m, Plugin.Payments[order.Id].sum);
        }

        [Fact]
        public void PaymentScreenAddsTheCardSumCappedAndAttachesTheClient()
        {
            CardClient.LoadCard(order.Id, "100");
            host.NavigateToPayment(order);
            // The card holds 1000.00 (100000 in hundredths), so the payment is capped at the
            // order's 700 and carries the card number.
            var payment = order.PaymentList.Single();
            Assert.Equal(("Бонусы", 700m, "100"), (payment.Type.Name, payment.Sum, payment.CardNumber));
            Assert.Equal("Иван", order.Clients.Single().Name);

            var again = host.CreateOrder();
            host.AddItem(again, "Суп");
            CardClient.LoadCard(again.Id, "100");
            host.NavigateToPayment(again);
            // A second order on the same card is expected to reuse the same client object instead
            // of adding a new one.
            Assert.Same(order.Clients.Single(), again.Clients.Single());
        }

        [Fact]
        public void ServiceChequeLeavesALockedCardUnused()
        {
            CardClient.LoadCard(order.Id, "300");
            host.PrintServiceCheque(order);
            // Card 300 is Locked, so despite its 500.00 nothing is paid and nothing is recorded.
            Assert.Empty(order.PaymentList);
            Assert.False(Plugin.Payments.ContainsKey(order.Id));
        }

        [Fact]
        public void CashChequePostsTheCheckAndSpendsTheCard()
        {
            CardClient.LoadCard(order.Id, "100");
            host.NavigateToPayment(order);
            host.CloseOrder(order);
            // Checks are keyed by the order Id as a string.
            var check = service.Checks[order.Id.ToString()].Root;
            var data = check.Element("CHECK").Element("CHECKDATA");
            Assert.Equal("77", (string)check.Element("CHECK").Attribute("restaurantcode"));
            // Persons come cashier first, then waiter; CHECKLINES counts Суп and Сметана.
            Assert.Equal(new[] { "cashier", "waiter" }, data.Element("CHECKPERSONS").Elements("PERSON").Select(p => (string)p.Attribute("role")));
            Assert.Equal("2", (string)data.Element("CHECKLINES").Attribute("count"));
            Assert.Equal("70000", (string)data.Element("CHECKPAYMENTS").Element("PAYMENT").Attribute("sum"));
            // The card transaction is a debit of the payment, 70000 in hundredths, leaving 100000
            // − 70000 = 30000 on card 100.
            Assert.Equal("-70000", (string)check.Element("RKTransactInfoEx").Attribute("Summa"));
            Assert.Equal(30000, service.Cards["100"].Summa);
        }

        [Fact]
        public void CashChequePostsACardDiscountButNoRemovedCardPaymentNorAnOrderWithoutCard()
        {
            // The fixture order has no card and the next one loses its card payment before the
            // cheque, so neither posts a check.
            host.PrintCashCheque(order);
            var paid = host.CreateOrder();
            host.AddItem(paid, "Суп");
            CardClient.LoadCard(paid.Id, "100");
            host.NavigateToPayment(paid);
            host.DeletePayment(paid, paid.PaymentList.Single());
            host.PrintCashCheque(paid);
            Assert.Empty(service.Checks);

            var discounted = host.CreateOrder();
            host.AddItem(discounted, "Суп");
            CardClient.LoadCard(discounted.Id, "200");
            host.PrintBill(discounted);
            host.PrintCashCheque(discounted);
            var check = service.Checks[discounted.Id.ToString()].Root;
            // One Суп at 300 with 10% off gives a 30 discount, 3000 in hundredths, posted with
            // Kind 1 and a matching negative Summa.
            Assert.Equal("3000", (string)check.Element("CHECK").Element("CHECKDATA").Element("CHECKDISCOUNTS").Element("DISCOUNT").Attribute("sum"));
            Assert.Equal(("1", "-3000"), ((string)check.Element("RKTransactInfoEx").Attribute("Kind"), (string)check.Element("RKTransactInfoEx").Attribute("Summa")));
            // Card 100 keeps its full 100000 because its payment was removed before the cheque.
            Assert.Equal(100000, service.Cards["100"].Summa);
        }
    }
}
