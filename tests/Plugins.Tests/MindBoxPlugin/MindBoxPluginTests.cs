/*
 * Tests the MindBox plug-in under a StandInHost, against a local MindBox service on one free port,
 * with the plug-in's own HTTP API on another. The static Settings.Default persists between tests,
 * so the constructor rewrites it each time. Every test starts with an order of two Soup at 300, a
 * total of 600. Customer state lives in the plug-in's Storage and is read back through Data, while
 * the service's customer, order and product records show what was sent. Dialog answers are queued
 * on the host before the button or payment that asks for them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.StandIn;
using Xunit;
using Plugin = Resto.Front.Api.MindBoxPlugin;

namespace Plugins.Tests.MindBoxPlugin
{
    public class MindBoxPluginTests : IDisposable
    {
        /// <summary>
        /// Phone and card of the customer the service knows, who starts with a bonus balance of
        /// 1000.
        /// </summary>
        private const string Phone = "79990000001", Card = "1000001";
        private readonly Services.MindBox service = new Services.MindBox(Harness.FreePort());
        private readonly StandInHost host = new StandInHost(Harness.NewDataFolder());
        private readonly Plugin.Properties.Settings settings = Plugin.Properties.Settings.Default;
        private readonly Order order;

        public MindBoxPluginTests()
        {
            // Orders and products go to the same local service. server_port is where the plug-in
            // serves its local HTTP API.
            settings.server = settings.products_server = $"http://127.0.0.1:{service.Port}/";
            settings.endpoint = "E";
            settings.secret_key = service.SecretKey;
            settings.balance_name = Services.MindBox.BalanceName;
            settings.discount_type = "Mindbox";
            settings.payment_type = "Delivery bonus";
            settings.product_id = "braratro";
            // send_sms_confirm makes a bonus write-off by a guest who is not yet authorized ask
            // for an SMS code.
            settings.send_sms_confirm = true;
            settings.send_menu_csvTextQualifier = "\"";
            settings.server_port = Harness.FreePort();
            host.AddDiscountType("Mindbox");
            host.AddPaymentType("Mindbox bonus", paymentSystemKey: "MindBoxBonus");
            host.AddPaymentType("Mindbox discount", paymentSystemKey: "MindBoxDiscount");
            host.AddPaymentType("Delivery bonus");
            host.AddProduct("Soup", 300, "Kitchen");
            host.Start(typeof(Plugin.MindBoxPlugin).Assembly);
            order = host.CreateOrder();
            host.AddItem(order, "Soup", 2);
        }

        public void Dispose()
        {
            host.Dispose();
            service.Dispose();
        }

        /// <summary>
        /// Storage data of the given order, or of the test's order when none is given.
        /// </summary>
        private Plugin.StorageData Data(IOrder o = null) => Plugin.Storage.GetData((o ?? order).Id);

        /// <summary>
        /// Bonus balance of the known customer, as the service keeps it.
        /// </summary>
        private decimal Balance => service.Customers.Single(c => c.Phone == Phone).Balance;

        /// <summary>
        /// Polls the condition every 100 ms for up to 50 tries, about five seconds, then asserts it
        /// once more. A condition that turns true late still passes, and one never met fails.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>Attaches the customer through the plug-in's own Checkin operation, which leaves him not authorized.</summary>
        private string CheckinByPhone()
        {
            // Checks in by phone through the LoyaltyExchange external operation, then waits 1.5 s
            // before returning the answer.
            var answer = host.CallExternalOperation("LoyaltyExchange", "Checkin", $"{{\"orderId\":\"{order.Id}\",\"type\":\"phone\",\"identifier\":\"{Phone}\"}}");
            Thread.Sleep(1500);
            return answer;
        }

        // Plugins menu.
        [Fact]
        public void RegistrationConfirmsThePhoneAndAsksAgainAfterAWrongCode()
        {
            // The service will issue 1234. The first code, 0000, is wrong; yes asks again, and
            // 1234 confirms. The phone entered with a leading 8 is stored with a leading 7.
            service.NextCode = "1234";
            host.Answer("89990000123", "0000", "yes", "1234");
            host.PressButton("Mindbox - регистрация пользователя");
            Assert.True(service.Customers.Single(c => c.Phone == "79990000123").Confirmed);
            Assert.Contains(host.Output, l => l.StartsWith("popup: Неверный код"));
            Assert.Contains("notification: Mindbox: Пользователь успешно зарегистрирован", host.Output);
            host.Answer("123");
            host.PressButton("Mindbox - регистрация пользователя"); // the service refuses the phone without a customer
            Assert.Contains("popup: Ошибка: ValidationError", host.Output);
        }

        [Fact]
        public void SearchReportsAnUnknownCustomerAndOpensTheWindowForAKnownOne()
        {
            host.Answer("79990009999");
            host.PressButton("Mindbox - поиск пользователя");
            Assert.Contains(host.Output, l => l.StartsWith("popup: Не найден клиент"));
            host.Answer(Phone);
            // A found customer opens UserWindow, and the FileNotFoundException from loading it
            // shows that the search got that far.
            Assert.Throws<FileNotFoundException>(() => host.PressButton("Mindbox - поиск пользователя")); // UserWindow is WPF
            service.Unavailable = true; // an error status with an empty body
            host.Answer(Phone);
            host.PressButton("Mindbox - поиск пользователя");
            // The 503 status appears in the error popup.
            Assert.Contains(host.Output, l => l.StartsWith("popup: Ошибка: ") && l.Contains("503"));
        }

        [Fact]
        public void MenuIsWrittenAndUploadedByButtonAndOncePerDayByTimer()
        {
            host.PressButton("Mindbox - выгрузка меню");
            // Index 1 is the Soup row: id, name, an empty column, category and price.
            Assert.Equal(new[] { "1", "Soup", "", "Kitchen", "300" }, service.Products[1]);
            // The button also leaves exactly one products CSV in the data folder.
            Assert.Single(Directory.GetFiles(host.GetDataStorageDirectoryPath(), "products*.csv"));

            service.Products.Clear();
            // A last upload dated yesterday and a send time of zero make the timer's upload due.
            settings.last_send_products = DateTime.Now.AddDays(-1);
            settings.time_sendProducts = TimeSpan.Zero;
            // callback is non-public and takes a state object, so it is invoked by reflection with
            // null.
            var timer = typeof(Plugin.MindBoxPlugin).GetMethod("callback", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                timer.Invoke(host.Plugin, new object[] { null });
                Assert.Equal(2, service.Products.Count);
                service.Products.Clear();
                // A second call on the same day uploads nothing.
                timer.Invoke(host.Plugin, new object[] { null });
                Assert.Empty(service.Products);
            }
            finally
            {
                // The callback saves the settings; Mono writes unchanged ones back empty, so the file must not outlive the test.
                foreach (var file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "user.config", SearchOption.AllDirectories).Where(f => f.Contains("Plugins.Tests")))
                    File.Delete(file);
            }
        }

        // Order edit buttons.
        [Fact]
        public void MindboxButtonAttachesTheCustomerBeforeItsWindow()
        {
            host.Answer(Phone);
            // The button asks for the phone, stores the customer's ids and adds the customer as
            // the order's client, and only then does the window fail to load.
            Assert.Throws<FileNotFoundException>(() => host.PressButton("MINDBOX", order)); // UserWindow is WPF
            Assert.Equal("1", Data().customer.ids.mindboxId);
            Assert.Equal("Петров Иван", order.Clients.Single().Name);
            // The delivery order carries the customer's phone, so the same button attaches the
            // customer without asking.
            var delivery = host.CreateDeliveryOrder("+" + Phone);
            Assert.Contains("delivery: MINDBOX", host.ButtonCaptions);
            Assert.Throws<FileNotFoundException>(() => host.PressButton("MINDBOX", delivery)); // no dialog: the delivery's phone
            Assert.Equal("1", Data(delivery).customer.ids.mindboxId);
        }

        [Fact]
        public void PromocodeIsKeptOnlyWhenUsable()
        {
            // An unknown code is reported and not stored; a known code is kept.
            host.Answer("WRONG");
            host.PressButton("ПРОМОКОД", order);
            Assert.Contains("error popup: Промокод не найден", host.Output);
            Assert.Null(Data().promocode);
            host.Answer("PROMO10");
            host.PressButton("ПРОМОКОД", order);
            Assert.Equal("PROMO10", Data().promocode);
        }

        // Card swipe.
        [Fact]
        public void SwipedCardAuthorizesItsCustomer()
        {
            // An unknown card is refused, while the known card attaches and authorizes its
            // customer.
            Assert.False(host.SwipeCard(order, "555"));
            Assert.True(host.SwipeCard(order, Card));
            Assert.True(Data().authorized);
        }

        // Payment screen and cheques.
        [Fact]
        public void PaymentScreenSetsTheDiscountAndTheBonusWriteOff()
        {
            host.Answer("PROMO10");
            host.PressButton("ПРОМОКОД", order);
            host.SwipeCard(order, Card);
            // Changing the object Data returns changes what the payment screen then reads.
            Data().withdraw = true;
            Data().withdrawamount = 100;
            host.NavigateToPayment(order);
            // PROMO10 gives a 60 discount on the 600 order, and the requested 100 write-off
            // becomes a Mindbox bonus payment.
            Assert.Equal(60, order.DiscountList.Single().DiscountSum);
            Assert.Equal(100, order.PaymentList.Single(p => p.Type.Name == "Mindbox bonus").Sum);
        }

        [Fact]
        public void DeliveryPaymentOfTheSettingTypeBecomesTheBonusWriteOff()
        {
            var delivery = host.CreateDeliveryOrder("+" + Phone);
            host.AddItem(delivery, "Soup", 1);
            // A manual payment of the type named in settings.payment_type is replaced by a Mindbox
            // bonus payment of the same 100.
            host.AddPayment(delivery, "Delivery bonus", 100);
            host.NavigateToPayment(delivery);
            Assert.Equal("Mindbox bonus 100", string.Join(", ", delivery.PaymentList.Select(p => p.Type.Name + " " + p.Sum)));
        }

        [Fact]
        public void ChequesCarryTheLoyaltyBlock()
        {
            // Checks in through the local HTTP API by card. The bill then shows the amount
            // available to write off, and the cheque shows the final balance.
            Send("POST", $"http://127.0.0.1:{settings.server_port}/orders/{order.Id}/checkin", "{\"Value\":\"" + Card + "\"}");
            host.PrintBill(order);
            host.PrintCashCheque(order);
            Assert.Contains(host.Output, l => l.StartsWith("print bill after footer") && l.Contains("Доступно к списанию"));
            Assert.Contains(host.Output, l => l.StartsWith("print after cheque") && l.Contains("Итоговый баланс"));
        }

        // Order life.
        [Fact]
        public void ClosedOrderIsCreatedAtTheServiceAndStornReturnsIt()
        {
            host.SwipeCard(order, Card);
            // Closing the order creates it at the service with status Created.
            host.CloseOrder(order);
            Assert.Equal("Created", service.Orders[order.Id.ToString()].Status);
            // Confirmation is awaited by polling. Once confirmed, the balance is 1030, and the
            // storn returns both the order and the balance to 1000.
            WaitFor(() => Data().state == Plugin.State.Confirmed);
            Assert.Equal(1030, Balance);
            host.StornOrder(order);
            Assert.Equal("Returned", service.Orders[order.Id.ToString()].Status);
            Assert.Equal(1000, Balance);
        }

        [Fact]
        public void TimerResendsOfflineChequesAndKeepsUnknownConfirmations()
        {
            host.SwipeCard(order, Card);
            // OfllineCheque marks a cheque not yet sent. The other order is marked OfflineConfirm
            // but has no order at the service.
            Data().state = Plugin.State.OfllineCheque;
            var other = host.CreateOrder();
            Plugin.Storage.AddData(new Plugin.StorageData { orderId = other.Id, state = Plugin.State.OfflineConfirm });
            ((Plugin.MindBoxPlugin)host.Plugin).Callback(null);
            // The timer sends the pending cheque as Offline and confirms it. The confirmation the
            // service cannot match keeps its state.
            Assert.Equal(Plugin.State.Confirmed, Data().state);
            Assert.Equal("Offline", service.Orders[order.Id.ToString()].Status);
            Assert.Equal(Plugin.State.OfflineConfirm, Data(other).state);
        }

        [Fact]
        public void SplitCopiesTheDataAndSyncsItAndSessionClosingClearsAll()
        {
            // A second terminal is listed, so the split must send it a Sync external operation.
            host.OtherTerminals.Add(new Entity { Name = "T2" });
            host.SwipeCard(order, Card);
            var parts = host.SplitOrder(order);
            // Both parts of the split carry the customer's ids.
            Assert.All(parts, p => Assert.Equal("1", Data(p).customer.ids.mindboxId));
            Assert.Contains(host.Output, l => l.StartsWith("external operation on T2: Resto.Front.Api.MindBoxPlugin/Sync {\"orderId\":\"" + parts[1].Id));
            host.CloseCafeSession();
            Assert.Null(Data());
            // Closing the session empties Storage and its MindBox folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(host.GetDataStorageDirectoryPath(), "MindBox")));
        }

        // External operations.
        [Fact]
        public void SyncOperationsStoreAndDeleteRecords()
        {
            // Sync stores the given fields in the order's record, and SyncDeleted takes the bare
            // order id and removes that record.
            host.CallExternalOperation("Resto.Front.Api.MindBoxPlugin", "Sync", $"{{\"orderId\":\"{order.Id}\",\"promocode\":\"X\"}}");
            Assert.Equal("X", Data().promocode);
            host.CallExternalOperation("Resto.Front.Api.MindBoxPlugin", "SyncDeleted", order.Id.ToString());
            Assert.Null(Data());
        }

        [Fact]
        public void CheckinOperationAnswersTheCustomerAndHisBalance()
        {
            var answer = JObject.Parse(CheckinByPhone());
            Assert.Equal(Phone, (string)answer["client"]["phone"]);
            Assert.Equal("Петров", (string)answer["client"]["surname"]);
            Assert.Equal("Иван", (string)answer["client"]["name"]);
            Assert.Equal(1000m, (decimal)answer["balance"]["bonus"]);
            // The service allows 300 to apply against the 600 order, from a balance of 1000.
            Assert.Equal(300m, (decimal)answer["balance"]["max_to_apply"]);
            // An unknown phone on a new order answers error true and no client.
            var unknown = JObject.Parse(host.CallExternalOperation("LoyaltyExchange", "Checkin", $"{{\"orderId\":\"{host.CreateOrder().Id}\",\"type\":\"phone\",\"identifier\":\"79990009999\"}}"));
            Assert.True((bool)unknown["error"]);
            Assert.Null(unknown["client"]);
        }

        // Local HTTP API.
        [Fact]
        public void HttpApiChecksInAnswersLoyaltyAndLimitsAndChecksOut()
        {
            var url = $"http://127.0.0.1:{settings.server_port}/orders/{order.Id}/";
            // Check-in accepts the phone in + form and answers 204.
            Assert.Equal(204, Send("POST", url + "checkin", "{\"Value\":\"+" + Phone + "\"}").code);
            Assert.Equal(1000m, (decimal)JObject.Parse(Send("GET", url + "loyalty").body)["UserWallets"][0]["Balance"]);
            Assert.Equal(300m, (decimal)JObject.Parse(Send("GET", url + "paymentLimits").body)["BonusSum"]);
            // Deleting the check-in removes both the stored data and the order's client.
            Assert.Equal(204, Send("DELETE", url + "checkin").code);
            Assert.Null(Data());
            Assert.Empty(order.Clients);
            // An unknown path answers 400.
            Assert.Equal(400, Send("GET", url + "unknown").code);
            service.Unavailable = true;
            Assert.Equal(500, Send("POST", url + "checkin", "{\"Value\":\"" + Card + "\"}").code); // answered, not left open
        }

        /// <summary>
        /// Sends a request with an optional body and returns the status and body. An HTTP error
        /// status comes back as its code with a null body instead of an exception, while other
        /// failures, such as the 10 s timeout, still throw.
        /// </summary>
        private static (int code, string body) Send(string method, string url, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = 10000;
            if (body != null)
                using (var writer = new StreamWriter(request.GetRequestStream()))
                    writer.Write(body);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return ((int)response.StatusCode, null);
            }
        }

        // Payment systems.
        [Fact]
        public void BonusPaymentAsksTheSmsCodeOfAnUnauthorizedGuest()
        {
            // Checking in by phone leaves the guest unauthorized, so the bonus payment asks for an
            // SMS code.
            CheckinByPhone();
            host.ChangeScreen("payment", order);
            service.NextCode = "4321";
            // These answer the amount dialog and give the first, wrong code. After the refused pay
            // the balance is still 1000.
            host.Answer("100", "0000");
            var item = host.AddPayment(order, "Mindbox bonus", 0);
            Assert.Equal(100, item.Sum);
            Assert.Throws<PaymentActionFailedException>(() => host.Pay(order));
            Assert.Equal(1000, Balance);
            host.Answer("4321");
            // With 4321 the payment succeeds and authorizes the guest, leaving 1000 − 100 + 25.
            host.Pay(order);
            Assert.True(Data().authorized);
            Assert.Equal(1000 - 100 + 25, Balance);
        }

        [Fact]
        public void AuthorizedGuestPaysSilentlyAndCancelRestoresTheBalance()
        {
            CheckinByPhone();
            var item = host.AddPayment(order, "Mindbox bonus", 0);
            // Paying silently fails while the guest is unauthorized. After the card swipe it
            // succeeds, writing off the maximum of 300 and accruing 15.
            Assert.False(host.PaySilently(order));
            host.SwipeCard(order, Card);
            Assert.True(host.PaySilently(order));
            Assert.Equal(1000 - 300 + 15, Balance);
            // Cancelling restores the balance to 1000.
            host.CancelPayment(order, item);
            Assert.Equal(1000, Balance);
            Assert.Equal(0, Data().response.order.bonusPointsChanges.Single().spentAmount); // the fresh answer without the write-off
            Assert.Throws<PaymentActionFailedException>(() => host.ReturnPayment(order, item)); // nothing left to return
            // The processor sits in a non-public static field and is fetched by reflection to call
            // ReturnPaymentWithoutOrder, which refuses as well.
            var processor = (IPaymentProcessor)typeof(Plugin.MindBoxPlugin).GetField("bonusPaymentProcessor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Throws<PaymentActionFailedException>(() => processor.ReturnPaymentWithoutOrder(100, null, item.Type.Id, host.PointOfSale, host.Cashier, host.Printer, host.View));
        }

        [Fact]
        public void DiscountPaymentCannotBeAddedByHand()
        {
            // The discount payment type refuses a manual add with this message.
            var e = Assert.Throws<PaymentActionFailedException>(() => host.AddPayment(order, "Mindbox discount", 10));
            Assert.Equal("Нельзя добавлять вручную", e.Message);
        }
    }
}
