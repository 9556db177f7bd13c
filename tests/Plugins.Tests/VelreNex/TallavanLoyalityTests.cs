/*
 * These xUnit tests run the VelreNex loyalty plug-in end to end. Each test builds a Run, which
 * starts a local Tallavan service on a free port, points the plug-in's settings at it, and starts
 * a StandInHost with the plug-in loaded and an order on table 5. The tests then queue answers to
 * prompts, press buttons, move the order between screens, and pay, return or close payments. Each
 * test checks what the host printed and what the service now holds: guest points, voucher states,
 * gift card balances, reservations, redemptions and posted transactions.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.VelreNex;
using Resto.Front.Api.VelreNex.Sql;
using Services;
using Xunit;

namespace Plugins.Tests.VelreNex
{
    /// <summary>The loyalty service, the host with the plug-in started, and an order of two burgers (25.00) on table 5.</summary>
    internal sealed class Run : IDisposable
    {
        public readonly Tallavan Service;
        public readonly StandInHost Host;
        public readonly Order Order;

        /// <summary>
        /// Each extra setting is a "Name=Value" string. Split('=') keeps only the text between the
        /// first and second '=', so a value must not contain '='.
        /// </summary>
        public Run(params string[] settings)
        {
            var port = Harness.FreePort();
            Service = new Tallavan(port);
            // The settings object is a static Default found by reflection in the plug-in assembly.
            // Every Run shares it, so each key the tests rely on is reset here. This all happens
            // before Host.Start, whose start-up login reads these values.
            var s = (SettingsBase)typeof(TallavanLoyality).Assembly.GetType("Resto.Front.Api.VelreNex.Properties.Settings").GetProperty("Default").GetValue(null);
            s["EndPoint"] = $"http://127.0.0.1:{port}/";
            s["LocationName"] = "Main";
            // The chained assignment sets both keys to "till". The service's Users["till"] entry
            // is what a later test changes to force a failed login.
            s["Username"] = s["Password"] = "till";
            s["TriedCount"] = 1;
            s["TriedCountTimeout"] = 0;
            // Overrides are applied after the defaults, so they win. For example, "Password=wrong"
            // replaces "till".
            foreach (var pair in settings.Select(a => a.Split('=')))
                s[pair[0]] = pair[1];
            Host = new StandInHost(Harness.NewDataFolder());
            Host.AddPaymentType("Cash");
            // The second argument ties a payment type to a Tallavan payment kind. Tests add
            // payments by the first name: "Points", "Vouchers" or "Gift".
            Host.AddPaymentType("Points", "TallavanPoints");
            Host.AddPaymentType("Vouchers", "TallavanVouchers");
            Host.AddPaymentType("Gift", "TallavanGiftCard");
            // Two of these at 12.5 make the order total 25.00.
            Host.AddProduct("Burger", 12.5m, "Food");
            Host.Start(typeof(TallavanLoyality).Assembly);
            Order = Host.CreateOrder(5);
            Host.AddItem(Order, "Burger", 2);
        }

        /// <summary>
        /// Ann is looked up again on every access, so point assertions always see the service's
        /// current balance. Single throws if contact 1001 is missing.
        /// </summary>
        public Tallavan.Contact Ann => Service.Contacts.Single(c => c.Id == 1001);

        /// <summary>
        /// Matches a substring of any line the host has output since start. Text printed by an
        /// earlier step also satisfies later checks.
        /// </summary>
        public bool Shown(string text) => Host.Output.Any(l => l.Contains(text));

        /// <summary>
        /// Answers are queued before the press so the plug-in's prompts consume them in order. In
        /// these tests, a first answer of "0" is followed by a guest phone number and "1" by a
        /// voucher code. A trailing "yes" confirms removing an entry that is already there.
        /// </summary>
        public void Loyalty(params string[] answers)
        {
            Host.Answer(answers);
            Host.PressButton("Tallavan Loyality", Order);
        }

        /// <summary>
        /// The host is disposed before the service.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
            Service.Dispose();
        }
    }

    public class TallavanLoyalityTests
    {
        [Fact]
        public void StartLogsInAndFindsTheLocation()
        {
            using (var r = new Run())
                Assert.True(r.Shown("notification: Resto.Front.Api.VelreNex: Connection with the loyalty service established."));
        }

        /// <summary>
        /// Each case breaks start-up at a different stage. Nothing answers on port 9, a wrong
        /// password is refused at login, and an unknown location name logs in but finds no
        /// location. Every case must still end with the "No connection" error.
        /// </summary>
        [Theory]
        [InlineData("EndPoint=http://127.0.0.1:9/", "Connection not established.")]
        [InlineData("Password=wrong", "error: Tallavan Loyality: The user name or password is incorrect.")]
        [InlineData("LocationName=Elsewhere", "Connection established, but data not received.")]
        public void StartWithoutLoginOrLocationShowsNoConnection(string setting, string shown)
        {
            using (var r = new Run(setting))
            {
                Assert.True(r.Shown(shown));
                Assert.True(r.Shown("error: Resto.Front.Api.VelreNex: No connection with the loyalty service."));
            }
        }

        [Fact]
        public void PluginsMenuLoadsProductsAndReconnects()
        {
            using (var r = new Run())
            {
                r.Host.PressButton("Tallavan : Load products");
                // Loading products pushes the host's product group and menu to the service, and
                // the Burger product's description along with them.
                Assert.Equal(new[] { "(1) Food", "Menu" }, r.Service.Groups.Values);
                Assert.Equal("Burger", (string)r.Service.Products["1"]["Description"]);

                // Changing the stored password makes the next Reconnect log in with stale
                // credentials.
                r.Service.Users["till"] = "changed";
                r.Host.PressButton("Tallavan : Reconnect");
                Assert.True(r.Shown("The user name or password is incorrect."));
            }
        }

        [Fact]
        public void LoadProductsWithoutServiceShowsError()
        {
            using (var r = new Run())
            {
                // The service is stopped while the plug-in still points at it. Run.Dispose later
                // disposes it again.
                r.Service.Dispose();
                r.Host.PressButton("Tallavan : Load products");
                Assert.True(r.Shown("error popup: Products were not loaded"));
            }
        }

        [Fact]
        public void LoyaltyButtonChecksInGuestAndAddsAndRemovesVoucher()
        {
            using (var r = new Run())
            {
                r.Loyalty("0", "5550101");
                Assert.True(r.Shown("popup: Tallavan Loyality: Guest: Ann Lee\nPoints: 500"));
                r.Loyalty("1", "VOUCH10");
                Assert.True(r.Shown("Voucher VOUCH10 added. 10.00 off"));
                Assert.True(File.Exists(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "VOUCH10.png")));

                // Entering a voucher code that is already on the order and answering "yes" removes
                // it. Likewise "0" then "yes" removes the checked-in guest. Afterwards payment has
                // nothing to redeem.
                r.Loyalty("1", "VOUCH10", "yes");
                r.Loyalty("0", "yes");
                Assert.True(r.Shown("Guest 1001 removed"));
                r.Host.NavigateToPayment(r.Order);
                Assert.Empty(r.Order.PaymentList);
                Assert.Empty(r.Service.Redemptions);
            }
        }

        [Fact]
        public void LoyaltyButtonRefusesUnknownGuestAndVoucher()
        {
            using (var r = new Run())
            {
                r.Loyalty("0", "000");
                Assert.True(r.Shown("Guest not found."));
                r.Loyalty("1", "NOPE");
                Assert.True(r.Shown("Voucher NOPE not found. Unknown voucher"));
            }
        }

        [Fact]
        public void VoucherWhosePictureIsMissingLeavesNoImageFile()
        {
            using (var r = new Run())
            {
                // The image URL names a path the service does not serve. The voucher is still
                // added, but no picture file is written.
                r.Service.Vouchers["VOUCH10"].ImageUrl = $"http://127.0.0.1:{r.Service.Port}/images/gone.png";
                r.Loyalty("1", "VOUCH10");
                Assert.True(r.Shown("Voucher VOUCH10 added. 10.00 off"));
                Assert.False(File.Exists(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "VOUCH10.png")));
            }
        }

        [Fact]
        public void TokenAboutToExpireIsRenewedBeforeARequest()
        {
            using (var r = new Run())
            {
                // The Reconnect obtains a token that lives 2 s. Sleeping 2.5 s lets it lapse, so
                // the guest lookup only succeeds if the plug-in renews the token before sending
                // the request.
                r.Service.TokenLifetime = TimeSpan.FromSeconds(2);
                r.Host.PressButton("Tallavan : Reconnect");
                Thread.Sleep(2500);
                r.Loyalty("0", "5550101");
                Assert.True(r.Shown("popup: Tallavan Loyality: Guest: Ann Lee"));
            }
        }

        [Fact]
        public void NavigatingToPaymentRedeemsVouchersIntoOneDiscountPayment()
        {
            using (var r = new Run())
            {
                r.Loyalty("1", "VOUCH10");
                // Going to payment, back to the order and to payment again must not duplicate
                // anything. The result is still one Vouchers payment of 10 and a single pending
                // redemption.
                r.Host.NavigateToPayment(r.Order);
                r.Host.ChangeScreen("order", r.Order);
                r.Host.NavigateToPayment(r.Order);

                var payment = Assert.Single(r.Order.PaymentList);
                Assert.Equal("Vouchers", payment.Type.Name);
                Assert.Equal(10m, payment.Sum);
                Assert.Equal("pending", Assert.Single(r.Service.Redemptions.Values).State);
            }
        }

        [Fact]
        public void VoucherRefusedOnTheWayToPaymentIsDropped()
        {
            using (var r = new Run())
            {
                r.Loyalty("1", "VOUCH10");
                // The voucher is marked used after it was added, so the service refuses it at
                // payment time.
                r.Service.Vouchers["VOUCH10"].State = "used";
                r.Host.NavigateToPayment(r.Order);
                Assert.Empty(r.Order.PaymentList);
            }
        }

        [Fact]
        public void VoucherAddedOnThePaymentScreenIsRedeemedAtOnce()
        {
            using (var r = new Run())
            {
                // The order is already on the payment screen, so the voucher becomes a payment at
                // once instead of waiting for navigation.
                r.Host.NavigateToPayment(r.Order);
                r.Loyalty("1", "VOUCH10");
                Assert.Equal(10m, Assert.Single(r.Order.PaymentList).Sum);
            }
        }

        [Fact]
        public void LeavingToOrderEditCancelsPointsReservation()
        {
            using (var r = new Run())
            {
                var order = r.Host.CreateDeliveryOrder("5550101"); // an order without a table
                r.Host.AddItem(order, "Burger");
                r.Host.Answer("0", "5550101");
                r.Host.PressButton("Tallavan Loyality", order);
                r.Host.AddPayment(order, "Points", 5m);
                r.Host.Pay(order);
                // Paying 5.00 in points took Ann from 500 to 450, so here 5.00 costs 50 points.
                Assert.Equal(450m, r.Ann.Points);

                // Returning to order editing must cancel the reservation and give the 50 points
                // back.
                r.Host.ChangeScreen("order", order);
                Assert.Equal(500m, r.Ann.Points);
                Assert.Equal("cancelled", Assert.Single(r.Service.Reservations.Values).State);
            }
        }

        [Fact]
        public void PaymentSystemsPayAndReturn()
        {
            using (var r = new Run())
            {
                r.Loyalty("0", "5550101");
                r.Loyalty("1", "VOUCH10");
                r.Host.NavigateToPayment(r.Order);
                r.Host.AddPayment(r.Order, "Points", 5m);
                r.Host.AddPayment(r.Order, "Gift", 5m);
                // Queues the gift card number that the Gift payment asks for when the order is
                // paid.
                r.Host.Answer("GC100");
                r.Host.Pay(r.Order);
                Assert.Equal("used", r.Service.Vouchers["VOUCH10"].State);
                Assert.Equal(450m, r.Ann.Points);
                Assert.Equal(95m, r.Service.GiftCards["GC100"]);

                // Returning every payment must undo each system's effect. The voucher goes back to
                // free, the points to 500 and the card to 100.
                foreach (var payment in r.Order.PaymentList)
                    r.Host.ReturnPayment(r.Order, payment);
                Assert.Equal("free", r.Service.Vouchers["VOUCH10"].State);
                Assert.Equal(500m, r.Ann.Points);
                Assert.Equal(100m, r.Service.GiftCards["GC100"]);
            }
        }

        [Fact]
        public void PaymentsFailWithoutGuestOrBalance()
        {
            using (var r = new Run())
            {
                // With no guest checked in, the Points payment fails. It is deleted so that the
                // next Pay only exercises the gift card.
                var points = r.Host.AddPayment(r.Order, "Points", 5m);
                Assert.Contains("No guest", Assert.Throws<PaymentActionFailedException>(() => r.Host.Pay(r.Order)).Message);
                r.Host.DeletePayment(r.Order, points);

                // 150 is more than the card's balance of 100. The failed payment must leave the
                // balance untouched.
                r.Host.AddPayment(r.Order, "Gift", 150m);
                r.Host.Answer("GC100");
                Assert.Contains("Not enough", Assert.Throws<PaymentActionFailedException>(() => r.Host.Pay(r.Order)).Message);
                Assert.Equal(100m, r.Service.GiftCards["GC100"]);
            }
        }

        [Fact]
        public void ClosedOrderPostsTransaction()
        {
            using (var r = new Run())
            {
                r.Loyalty("0", "5550101");
                r.Host.AddPayment(r.Order, "Points", 5m);
                r.Host.AddPayment(r.Order, "Cash", 20m);
                r.Host.CloseOrder(r.Order);

                var sale = Assert.Single(r.Service.Transactions);
                Assert.Equal(r.Order.Id.ToString(), (string)sale["OrderID"]);
                Assert.Equal("spent", Assert.Single(r.Service.Reservations.Values).State);
                // 470 is the 450 left after spending 50 points on 5.00, plus the 20 that the
                // posted sale added.
                Assert.Equal(470m, r.Ann.Points);
            }
        }

        [Fact]
        public void ClosedOrderWithoutOrderTypeIsPostedWithTheDefaultOrderType()
        {
            using (var r = new Run("OrderTypesDefault=TakeAway"))
            {
                r.Host.CloseOrder(r.Order);
                // The order has no order type, so the OrderTypesDefault value is posted instead.
                // The service records it as ID 2.
                Assert.Equal(2, (int)Assert.Single(r.Service.Transactions)["OrderTypeID"]);
            }
        }

        [Fact]
        public void RefusedTransactionIsQueuedAndSentByTheQueueTimer()
        {
            using (var r = new Run())
            {
                // With no locations the service refuses the transaction, and the plug-in queues
                // it.
                r.Service.Locations.Clear();
                r.Host.CloseOrder(r.Order);
                Assert.True(r.Shown("queued"));
                Assert.Empty(r.Service.Transactions);

                // The queue timer sends the queued transaction once the location is known again.
                var queue = (QueueContext)typeof(TallavanLoyality).Assembly.GetType("Resto.Front.Api.VelreNex.PluginHelpers").GetProperty("QueueStorage").GetValue(null);
                r.Service.Locations["101"] = "Main";
                // Polls every 0.5 s for at most 50 rounds, about 25 s, until the queue is empty.
                for (var i = 0; i < 50 && queue.OperationsExist(); i++)
                    Thread.Sleep(500);
                Assert.False(queue.OperationsExist());
                Assert.Single(r.Service.Transactions);
            }
        }

        [Fact]
        public void DisposedPluginSendsNoMoreQueuedTransactions()
        {
            // There is no using block because the host must be disposed mid-test. The location
            // only returns after the plug-in has stopped.
            var r = new Run();
            r.Service.Locations.Clear();
            r.Host.CloseOrder(r.Order);
            r.Host.Dispose();
            r.Service.Locations["101"] = "Main";
            Thread.Sleep(17000); // the queue timer's period is 15.48 s
            // The service is stopped before the assertion, so a late post cannot land after the
            // check.
            r.Service.Dispose();
            Assert.Empty(r.Service.Transactions);
        }

        [Fact]
        public void CashChequePrintsGiftCardsAndSessionCloseClearsThem()
        {
            using (var r = new Run())
            {
                r.Host.AddPayment(r.Order, "Gift", 5m);
                r.Host.Answer("GC100");
                r.Host.CloseOrder(r.Order);
                // The cheque lists the card with its balance left after the 5.00 payment.
                Assert.True(r.Shown("<pair left=\"GC100\" right=\"95.00\" />"));

                r.Host.CloseCafeSession();
                r.Host.PrintCashCheque(r.Order);
                // Single counts across all output, so the line printed at closing must stay the
                // only one. A cheque printed after the session closes lists no gift cards.
                Assert.Single(r.Host.Output, l => l.Contains("left=\"GC100\""));
            }
        }

        [Fact]
        public void GiftCardsOfTheOrderAreDroppedOnTheWayToPayment()
        {
            using (var r = new Run())
            {
                r.Host.AddPayment(r.Order, "Gift", 5m);
                r.Host.Answer("GC100");
                // The order is paid but not closed. Moving to payment again clears the order's
                // gift card list, so the cheque lists none.
                r.Host.Pay(r.Order);
                r.Host.NavigateToPayment(r.Order);
                r.Host.PrintCashCheque(r.Order);
                Assert.False(r.Shown("left=\"GC100\""));
            }
        }
    }
}
