/*
 * Drives the LanleRa plug-in through a StandInHost, against a local Garvolia service on a free
 * port. Settings are written by reflection into the plug-in assembly's Settings.Default before
 * Start. Every test begins with an order of two Pizza at 10, a total of 20. The plug-in keeps
 * per-order state as JSON in the host's CustomData under requestData_ plus the order id, and the
 * helpers read that back. Buttons, card swipes, prints, order events and the external operations
 * registered under LanleRa are the entry points exercised.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.StandIn;
using Services;
using Xunit;

namespace Plugins.Tests.LanleRa
{
    public class LanleRaTests : IDisposable
    {
        /// <summary>
        /// Phone of the member the service knows; it is used for check-in, card swipe and cheque
        /// tests.
        /// </summary>
        private const string Anna = "0501234567";
        private readonly Garvolia service = new Garvolia(Harness.FreePort());
        private readonly StandInHost host;
        private readonly Order order;

        public LanleRaTests()
        {
            Set("api_key", service.ApiKey);
            Set("server", "http://127.0.0.1:" + service.Port);
            // Default switches: member benefits are added as payments rather than line discounts,
            // the QR code is not printed separately, guest names are not printed, and prices
            // include VAT. Single tests change these before acting.
            Set("UseOfficeDiscount", false);
            Set("NameOfficeDiscount", "Loyalty");
            Set("PrintQRseparately", false);
            Set("print_guest_name", false);
            Set("VatIncluded", true);
            Set("pin", "12344321");
            host = new StandInHost(Harness.NewDataFolder()) { Pin = "12344321" };
            // Each payment type is tied by its key to one of the plug-in's payment systems: member
            // bonus, member discount, and the discount for codes with no member attached.
            host.AddPaymentType("Bonus", paymentSystemKey: "Garvolia Bonus");
            host.AddPaymentType("Discount", paymentSystemKey: "Garvolia Discount");
            host.AddPaymentType("Anonymous", paymentSystemKey: "Garvolia Discount Anonymous");
            host.AddDiscountType("Loyalty");
            host.AddProduct("Pizza", 10);
            host.Start(typeof(Resto.Front.Api.LanleRa.LanleRa).Assembly);
            order = host.CreateOrder();
            host.AddItem(order, "Pizza", 2);
        }

        public void Dispose()
        {
            host.Dispose();
            service.Dispose();
        }

        /// <summary>
        /// Writes a setting through the SettingsBase indexer of the plug-in's Settings.Default,
        /// found by type name in the plug-in assembly. Values stay in that static instance, which
        /// is why the constructor resets every setting the tests touch.
        /// </summary>
        private static void Set(string name, object value) =>
            ((SettingsBase)typeof(Resto.Front.Api.LanleRa.LanleRa).Assembly.GetType("Resto.Front.Api.LanleRa.Properties.Settings")
                .GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null))[name] = value;

        /// <summary>
        /// Returns the stored data for the given order, or for the test's order by default, and
        /// null when no requestData_ entry exists.
        /// </summary>
        private GarvoliaData Data(Guid? id = null) =>
            host.CustomData.TryGetValue("requestData_" + (id ?? order.Id), out var body) ? JsonConvert.DeserializeObject<GarvoliaData>(body) : null;

        /// <summary>
        /// Calls a LanleRa external operation with the order id and an optional phone, and parses
        /// the JSON answer. GiftCodes reuses the phoneNumber field to pass a JSON array of gift
        /// keys.
        /// </summary>
        private JObject External(string operation, string phone = null) => JObject.Parse(host.CallExternalOperation("LanleRa", operation,
            JsonConvert.SerializeObject(new { order = order.Id, customer = new { phoneNumber = phone } })));

        /// <summary>
        /// Sums every payment of the named type, giving zero when there is none.
        /// </summary>
        private decimal Paid(string type) => order.PaymentList.Where(p => p.Type.Name == type).Sum(p => p.Sum);

        [Fact]
        public void StartRegistersEverythingAndDisposeReleasesIt()
        {
            Assert.Contains("order: Garvolia", host.ButtonCaptions);
            Assert.Contains("delivery: Garvolia", host.ButtonCaptions);
            Assert.Contains("plugins: Garvolia entities", host.ButtonCaptions);
            // Disposing the plug-in alone removes its buttons and unregisters its external
            // operations, so calling one then throws.
            host.Plugin.Dispose();
            Assert.Empty(host.ButtonCaptions);
            Assert.Throws<InvalidOperationException>(() => External("Getinfo"));
        }

        [Fact]
        public void StartFailsWithoutTheRequiredServer()
        {
            host.Dispose();
            // With an empty server setting Start fails. The host surfaces the plug-in's exception
            // wrapped in a TargetInvocationException, whose inner message names the Server
            // setting.
            Set("server", "");
            var e = Assert.Throws<TargetInvocationException>(() => host.Start(typeof(Resto.Front.Api.LanleRa.LanleRa).Assembly));
            Assert.Contains("Server", e.InnerException.Message);
        }

        [Fact]
        public void AddCouponStoresTheCodeAndAppliesTheDiscountPayment()
        {
            // Answers are queued for the dialogs the button opens; the second one supplies the
            // scanned code.
            host.Answer("1", "barcode:SAVE10");
            host.PressButton("Garvolia", order);
            Assert.Equal(new[] { "SAVE10" }, Data().codes);
            // With no member attached, the code's discount of 2 on the 20 total goes in as an
            // Anonymous payment.
            Assert.Equal(2m, Paid("Anonymous"));
            Assert.Contains("popup: Success: SAVE10: redeemed. discount: 2", host.Output);
        }

        [Fact]
        public void WithOfficeDiscountTheBenefitsBecomeADiscountOnTheLines()
        {
            // With UseOfficeDiscount set, the same 2 becomes a Loyalty discount on the order, and
            // no Anonymous payment is added.
            Set("UseOfficeDiscount", true);
            host.Answer("1", "barcode:SAVE10");
            host.PressButton("Garvolia", order);
            Assert.Equal(2m, order.DiscountList.Single(d => d.DiscountType.Name == "Loyalty").DiscountSum);
            Assert.Equal(0m, Paid("Anonymous"));
        }

        [Fact]
        public void GarvoliaEntitiesRemovesStaleDataAfterConfirmation()
        {
            // The entry belongs to an order id that does not exist. The cleanup button removes it
            // only after a yes, and keeps the current order's data.
            var stale = "requestData_" + Guid.NewGuid();
            host.CustomData[stale] = "{}";
            External("Checkin", Anna);
            host.Answer("no");
            host.PressButton("Garvolia entities");
            Assert.True(host.CustomData.ContainsKey(stale));
            host.Answer("yes");
            host.PressButton("Garvolia entities");
            Assert.False(host.CustomData.ContainsKey(stale));
            Assert.NotNull(Data());
        }

        [Fact]
        public void NavigatingToPaymentAppliesTheMemberBenefits()
        {
            External("Checkin", Anna);
            host.NavigateToPayment(order);
            // The checked-in member's discount of 1 is added as a payment. A second
            // CalculateAndSetDiscount answers no error and leaves the sum at 1, instead of adding
            // another payment.
            Assert.Equal(1m, Paid("Discount"));
            Assert.Equal(JTokenType.Null, External("CalculateAndSetDiscount")["error"].Type);
            Assert.Equal(1m, Paid("Discount"));
        }

        [Fact]
        public void DiscountPaymentIsSubmittedUnderThePinSetting()
        {
            // Host and setting both switch to a different PIN, so the payment is only made if the
            // plug-in submits the setting's value.
            Set("pin", host.Pin = "2468");
            External("Checkin", Anna);
            host.NavigateToPayment(order);
            Assert.Equal(1m, Paid("Discount"));
        }

        [Fact]
        public void WithoutAClientListTheCodesStillGetTheirDiscount()
        {
            // Data with codes but no client list is written directly, and the payment screen must
            // still turn the code into the 2 Anonymous payment.
            host.CustomData["requestData_" + order.Id] = JsonConvert.SerializeObject(new GarvoliaData { orderId = order.Id, codes = new List<string> { "SAVE10" } });
            host.NavigateToPayment(order);
            Assert.Equal(2m, Paid("Anonymous"));
        }

        [Fact]
        public void AnUnreachableServiceIsReportedAsANetworkError()
        {
            External("Checkin", Anna);
            // A free port has nothing listening, so the call fails, and the operation returns an
            // error text rather than throwing.
            Set("server", "http://127.0.0.1:" + Harness.FreePort());
            Assert.Contains("Something went wrong", (string)External("CalculateAndSetDiscount")["error"]);
        }

        /// <summary>
        /// Three track forms, the bare phone among them, must each resolve to the same member.
        /// </summary>
        [Theory]
        [InlineData("1234567")]
        [InlineData("4321")]
        [InlineData(Anna)]
        public void CardSwipeFindsTheMemberByTheParsedTrack(string track)
        {
            Assert.True(host.SwipeCard(order, track));
            Assert.Equal("Anna", Data().clients.Single().firstName);
        }

        [Fact]
        public void CardSwipeOfAnUnknownCustomerStoresNothing()
        {
            // An unknown track returns false, shows the not-found popup and stores no data.
            Assert.False(host.SwipeCard(order, "55555"));
            Assert.Contains("popup: Lanlera: CUSTOMER NOT FOUND", host.Output);
            Assert.Null(Data());
        }

        [Fact]
        public void BillChequeGetsTheDiscountBeforeTheFooter()
        {
            External("Checkin", Anna);
            host.PrintBill(order);
            // The line printed before the footer must show the member discount of 1 and the 19
            // left of the 20 total.
            Assert.Contains(host.Output, l => l.StartsWith("print bill before footer") && l.Contains("right=\"1\"") && l.Contains("right=\"19\""));
        }

        [Fact]
        public void CashChequeGetsCouponsBalanceAndGuestNames()
        {
            Set("print_guest_name", true);
            External("Checkin", Anna);
            // GiftCodes receives the gift keys as a JSON array passed in the phoneNumber field.
            host.CallExternalOperation("LanleRa", "GiftCodes", JsonConvert.SerializeObject(new { order = order.Id, customer = new { phoneNumber = "[\"gift_coffee\"]" } }));
            host.PrintCashCheque(order);
            var cheque = host.Output.Last(l => l.StartsWith("print after cheque"));
            // The cheque lists the gift's title, the member balance of 50 and, with
            // print_guest_name on, the guest's full name.
            Assert.Contains("right=\"Coffee voucher\"", cheque);
            Assert.Contains("right=\"50\"", cheque);
            Assert.Contains("right=\"Anna Smith\"", cheque);
        }

        [Fact]
        public void CashChequeListsTheCouponsWhenAGuestHasNoAssets()
        {
            Set("print_guest_name", true);
            External("Checkin", Anna);
            var data = Data();
            // A second guest with no assets is added; the coupon list must still be printed.
            data.clients.Add(new Membership { phoneNumber = "0509876543" });
            data.giftCodes = new List<string> { "gift_coffee" };
            host.CustomData["requestData_" + order.Id] = JsonConvert.SerializeObject(data);
            host.PrintCashCheque(order);
            Assert.Contains("right=\"Coffee voucher\"", host.Output.Last(l => l.StartsWith("print after cheque")));
        }

        [Fact]
        public void CafeSessionClosingClearsAllData()
        {
            External("Checkin", Anna);
            // Closing the session removes every requestData_ entry, including those of other
            // orders.
            host.CustomData["requestData_" + Guid.NewGuid()] = "{}";
            host.CloseCafeSession();
            Assert.DoesNotContain(host.CustomData.Keys, k => k.StartsWith("requestData_"));
        }

        [Fact]
        public void DeletingAnOrderVoidsItsPurchaseAndCancelsItsPayments()
        {
            External("Checkin", Anna);
            // A payment of 1000 is made directly at the service with the API key and stored in the
            // order's data. Deleting the order must then cancel that payment.
            using (var client = new WebClient())
            {
                client.Headers.Add("X-Api-Key", service.ApiKey);
                var payment = JsonConvert.DeserializeObject<PaymentResponse>(client.UploadString("http://127.0.0.1:" + service.Port + "/payment",
                    JsonConvert.SerializeObject(new { customer = new { phoneNumber = Anna }, amount = 1000 })));
                var data = Data();
                data.payments = new List<PaymentResponse> { payment };
                host.CustomData["requestData_" + order.Id] = JsonConvert.SerializeObject(data);
            }
            // The direct payment cut the member's points from 5000 to 4000, and the cancel brings
            // them back to 5000.
            Assert.Equal(4000, service.Members[0].Points);
            host.DeleteOrder(order);
            Assert.True(Data().canceled);
            Assert.Equal(5000, service.Members[0].Points);
        }

        [Fact]
        public void SaleSubmitsThePurchaseAndRefundCancelsIt()
        {
            External("Checkin", Anna);
            host.PrintCashCheque(order);
            Assert.True(Data().processed);
            // The sale adds 200 points to the member's 5000. Printing the refund cheque cancels
            // the purchase and brings the points back to 5000.
            Assert.Equal(5200, service.Members[0].Points);
            host.PrintCashCheque(order, true);
            Assert.True(Data().canceled);
            Assert.Equal(5000, service.Members[0].Points);
        }

        [Fact]
        public void SaleSendsWholeLineAmountsForEveryQuantity()
        {
            // Without VAT included, gross and net are equal. Amounts are sent in hundredths, so 2
            // × 10 is 2000 and 0.5 × 10 is 500, one item per line.
            Set("VatIncluded", false);
            host.AddItem(order, "Pizza", 0.5m);
            host.PrintCashCheque(order);
            var items = Data().request.purchase.items;
            Assert.Equal(new[] { 2000, 500 }, items.Select(i => i.GrossAmount));
            Assert.Equal(new[] { 2000, 500 }, items.Select(i => i.NetAmount));
        }

        [Fact]
        public void SaleSendsTheMemberDiscountOffTheNetAmount()
        {
            External("Checkin", Anna);
            host.NavigateToPayment(order);
            host.PrintCashCheque(order);
            var item = Data().request.purchase.items.Single();
            Assert.Equal(2000, item.GrossAmount);
            // The member discount of 1 comes off the net amount only: 2000 − 100 = 1900, while
            // gross stays 2000.
            Assert.Equal(1900, item.NetAmount);
        }

        [Fact]
        public void SaleWithoutMemberPrintsTheQrWhenSet()
        {
            Set("PrintQRseparately", true);
            Set("BusinessId", "shop");
            host.PrintCashCheque(order);
            // With no member and PrintQRseparately on, the cheque gets a QR code built from
            // BusinessId, with the order id as the transaction id.
            Assert.Contains(host.Output, l => l.Contains("<qrcode>https://shop.comosense.net/purchasescanner?transactionId=" + order.Id + "</qrcode>"));
        }

        [Fact]
        public void DiscountPaymentTypesRefuseManualAdding()
        {
            Assert.Throws<PaymentActionFailedException>(() => host.AddPayment(order, "Discount", 1));
            Assert.Throws<PaymentActionFailedException>(() => host.AddPayment(order, "Anonymous", 1));
        }

        [Fact]
        public void DeletingTheBonusPaymentOfAMemberMarksItsDataCanceled()
        {
            External("Checkin", Anna);
            // A member's bonus payment of 5 can be added by hand, and deleting it marks the whole
            // order data canceled.
            var item = host.AddPayment(order, "Bonus", 5);
            host.DeletePayment(order, item);
            Assert.True(Data().canceled);
        }

        [Fact]
        public void ExternalOperationsWorkOnTheGuestsOfTheOrder()
        {
            // The phone is unknown to the service until Register creates it. It can then be
            // selected as the main guest beside the checked-in member, so Getinfo answers two
            // clients.
            Assert.Equal(JTokenType.Null, External("Register", "0500000000")["error"].Type);
            Assert.Equal(JTokenType.Null, External("Checkin", Anna)["error"].Type);
            Assert.True((bool)External("GuestSelection", "0500000000")["data"]["clients"][0]["main"]);
            Assert.Equal(2, External("Getinfo")["data"]["clients"].Count());
            Assert.Equal(order.Id, (Guid)External("GetGarvoliaOrders")["orders"].Single());
            var images = External("GetImages");
            Assert.Contains(images["images"], i => (string)i["key"] == "gift_coffee");
            Assert.Equal("Check-in", (string)images["strings"]["Check_in"]);
            External("GiftCodes", "[\"gift_coffee\"]");
            Assert.Equal(new[] { "gift_coffee" }, Data().giftCodes);
            // Sixteen ASCII characters give the sixteen bytes of a Guid. GuestData takes those
            // characters as its argument and answers the data stored under that Guid.
            var id = new Guid(Encoding.ASCII.GetBytes("0123456789abcdef"));
            host.CustomData["requestData_" + id] = JsonConvert.SerializeObject(new GarvoliaData { orderId = id });
            Assert.Equal(id, JsonConvert.DeserializeObject<GarvoliaData>(host.CallExternalOperation("LanleRa", "GuestData", "0123456789abcdef")).orderId);
            // CheckOut removes the order's data, so Data then returns null.
            External("CheckOut");
            Assert.Null(Data());
        }

        [Fact]
        public void ExternalCheckInAnswersErrors()
        {
            // Checking in an unregistered phone fails. Selecting a guest who is not on the order
            // answers an error, and a second check-in of the same member is refused.
            Assert.Contains("Customer not found", (string)External("Checkin", "0500000000")["error"]);
            Assert.NotEmpty((string)External("GuestSelection", Anna)["error"]);
            External("Checkin", Anna);
            Assert.Contains("already been added", (string)External("Checkin", Anna)["error"]);
        }
    }
}
