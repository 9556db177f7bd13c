using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GarvaVex;
using Resto.Front.Api.GarvaVex.Helpers;
using Resto.Front.Api.GarvaVex.Properties;
using Resto.Front.Api.StandIn;
using Xunit;

namespace Plugins.Tests.GarvaVex
{
    public class GarvaVexTests : IDisposable
    {
        private const string Phone = "79990000001";
        private readonly Services.GarvaVex service = new Services.GarvaVex(Harness.FreePort());
        private readonly StandInHost host = new StandInHost(Harness.NewDataFolder());
        private readonly Order order;

        public GarvaVexTests()
        {
            // Written before host.Start so the service address and discount type name are in place
            // when the plugin is loaded.
            Settings.Default.api_url = "http://127.0.0.1:" + service.Port + "/";
            Settings.Default.discount = "GarvaVex";
            host.Pin = "00000000";
            // The bonus and promocode types carry a paymentSystemKey; Cash is a plain type used
            // for split payments.
            host.AddPaymentType("GarvaVexBonus", paymentSystemKey: "GarvaVexBonus");
            host.AddPaymentType("GarvaVexPromocode", paymentSystemKey: "GarvaVexPromocode");
            host.AddPaymentType("Cash");
            host.AddDiscountType("GarvaVex");
            host.AddProduct("Coffee", 150);
            host.Start(typeof(GarvaVexPlugin).Assembly);
            order = host.CreateOrder();
            // Two Coffee at 150 make the 300 order most tests pay.
            host.AddItem(order, "Coffee", 2);
        }

        public void Dispose()
        {
            host.Dispose();
            service.Dispose();
        }

        private Services.GarvaVex.Client Bind(decimal bonuses)
        {
            // Adds the client on the service, gives the host Phone as its answer and runs the
            // search with the flag true, which stores loyalty data for the order; the assert stops
            // the test here if the search fails.
            var client = new Services.GarvaVex.Client { PhoneNumber = Phone, Card = "555", Bonuses = bonuses };
            service.Clients.Add(client);
            host.Answer(Phone);
            Assert.NotNull(TorvazaHelper.FindClient(order, "Поиск и выдача карты", host.View, true, null));
            return client;
        }

        // The cashier's bonus payment; adding it through the host opens the WPF BonusWindow.
        private PaymentItem AddBonusPayment(decimal sum)
        {
            // The type is looked up by name among the host's types, so it is the one registered
            // with the GarvaVexBonus key.
            var item = new PaymentItem { Sum = sum, Type = host.PaymentTypes.First(t => t.Name == "GarvaVexBonus") };
            order.PaymentList.Add(item);
            return item;
        }

        [Fact]
        public void PayWithBonusesConfirmsPurchaseWhenOrderIsFullyPaid()
        {
            var client = Bind(500);
            AddBonusPayment(300);

            host.Pay(order);

            // 500 − 300 = 200; the bonuses pay the whole 300, so the purchase is confirmed at
            // payment time and nothing is earned.
            Assert.Equal(200, client.Bonuses);
            Assert.True(service.Purchases[order.Id.ToString()].Confirmed);
            Assert.True(Storage.GetData(order.Id).processed);
            Assert.Contains(host.Output, l => l.Contains("Будет начислено 0.0, списано: 300.0"));
        }

        [Fact]
        public void PayFailsWithServiceHintOrWithoutLoyaltyData()
        {
            AddBonusPayment(300);
            // Without Bind there is no loyalty data, and the message asks for authorization again.
            Assert.Contains("повторно авторизовать", Assert.Throws<PaymentActionFailedException>(() => host.Pay(order)).Message);

            Bind(100);
            // With only 100 bonuses the 300 payment is refused with the available amount, and the
            // failure removes the order's stored data.
            Assert.Equal("Доступно для списания 100 бон.", Assert.Throws<PaymentActionFailedException>(() => host.Pay(order)).Message);
            Assert.Null(Storage.GetData(order.Id));
        }

        [Fact]
        public void PartialBonusPaymentIsConfirmedOnlyByTheCheque()
        {
            var client = Bind(500);
            AddBonusPayment(100);
            host.AddPayment(order, "Cash", 200);

            host.Pay(order);
            // Bonuses 100 and cash 200 pay the 300 together, yet Pay leaves the purchase
            // unconfirmed.
            Assert.False(service.Purchases[order.Id.ToString()].Confirmed);

            host.PrintCashCheque(order);
            // The cash cheque confirms it: 500 − 100 spent + 10 earned = 410, the same figures the
            // printed slip shows.
            Assert.Equal(410, client.Bonuses);
            Assert.Contains(host.Output, l => l.StartsWith("print after cheque: <doc>") && l.Contains("\"Начислено\" right=\"10.0\"") && l.Contains("\"Списано\" right=\"100.0\"") && l.Contains("right=\"410.0\""));
            Assert.True(Storage.GetData(order.Id).processed);
        }

        [Fact]
        public void ReturnRefundsProcessedPurchaseAndCancelDropsUnprocessedData()
        {
            var client = Bind(500);
            var item = AddBonusPayment(300);
            host.Pay(order);

            host.ReturnPayment(order, item);
            // Returning the processed payment gives back the 300 and removes the order from both
            // Storage and the file.
            Assert.Equal(500, client.Bonuses);
            Assert.True(service.Purchases[order.Id.ToString()].Refunded);
            Assert.Null(Storage.GetData(order.Id));
            Assert.DoesNotContain(order.Id.ToString(), File.ReadAllText(Path.Combine(host.GetDataStorageDirectoryPath(), "GarvaVex.json")));

            var second = host.CreateOrder();
            host.AddItem(second, "Coffee");
            host.Answer(Phone);
            TorvazaHelper.FindClient(second, "Поиск", host.View, true, null);
            // The second order has data but no processed purchase; cancelling a bonus payment only
            // drops its data, and Returns still holds just the first order's return.
            host.CancelPayment(second, new PaymentItem { Sum = 50, Type = item.Type });
            Assert.Null(Storage.GetData(second.Id));
            Assert.Single(service.Returns);
        }

        // A payment refused for want of loyalty data (removed by the failure) can still be cancelled.
        [Fact]
        public void CancelAfterFailedPaymentSucceeds()
        {
            var item = AddBonusPayment(300);
            Assert.Throws<PaymentActionFailedException>(() => host.Pay(order));

            host.CancelPayment(order, item);
            // The host's output line names the type and sum of the cancelled item.
            Assert.Contains(host.Output, l => l == "payment cancelled: GarvaVexBonus 300");
        }

        // BonusWindow's Apply: a refused amount or promocode leaves the order's stored data as it was.
        [Fact]
        public void RefusedRecalculationKeepsTheStoredData()
        {
            Bind(50);
            var data = Storage.GetData(order.Id);
            // Snapshots are compared as JSON text, which also catches changes made in place to the
            // object Storage holds.
            var before = JsonConvert.SerializeObject(data);

            // 5000 is more than the 50 bonuses; the refusal message is returned, not thrown.
            Assert.Equal("Доступно для списания 50 бон.", Storage.Recalculate(order.Id, data, 5000, null));
            Assert.Equal(before, JsonConvert.SerializeObject(Storage.GetData(order.Id)));
            Assert.Equal("Промокод не найден", Storage.Recalculate(order.Id, data, 0, "NOPE"));
            Assert.Equal(before, JsonConvert.SerializeObject(Storage.GetData(order.Id)));
            Assert.Contains(before, File.ReadAllText(Path.Combine(host.GetDataStorageDirectoryPath(), "GarvaVex.json")));

            // An accepted amount returns null and is stored both as the purchase's applied bonuses
            // and as bonus.
            Assert.Null(Storage.Recalculate(order.Id, data, 30, null));
            Assert.Equal(30, Storage.GetData(order.Id).purchase.calculationResult.bonuses.applied);
            Assert.Equal(30, Storage.GetData(order.Id).bonus);
        }

        [Fact]
        public void ReturnAnswersOfTheService()
        {
            Bind(500);
            var item = AddBonusPayment(300);
            host.Pay(order);
            // With the purchase already refunded on the service side, the return passes without an
            // exception and keeps the stored data.
            service.Purchases[order.Id.ToString()].Refunded = true;

            host.ReturnPayment(order, item);
            Assert.NotNull(Storage.GetData(order.Id));

            service.Purchases.Clear();
            // With no purchase on the service, the return fails with the service's message.
            Assert.Equal("Покупка не найдена", Assert.Throws<PaymentActionFailedException>(() => host.ReturnPayment(order, item)).Message);
        }

        [Fact]
        public void ChequeWithoutLoyaltyDataPrintsInvitation()
        {
            // No client was bound, so closing prints an invitation slip with a QR code and sends
            // no purchase.
            host.CloseOrder(order);

            Assert.Contains(host.Output, l => l.StartsWith("print after cheque: <doc>") && l.Contains("<qrcode>"));
            Assert.Empty(service.Purchases);
        }

        [Fact]
        public void RefundChequeNeitherConfirmsThePurchaseNorPrints()
        {
            Bind(500);

            // Binding already sent the purchase, so the entry exists; a refund cheque leaves it
            // unconfirmed and the data unprocessed.
            host.PrintCashCheque(order, refund: true);

            Assert.False(service.Purchases[order.Id.ToString()].Confirmed);
            Assert.False(Storage.GetData(order.Id).processed);
            Assert.DoesNotContain(host.Output, l => l.StartsWith("print after cheque"));
        }

        [Fact]
        public void ChequeWithUnreachableServiceLeavesOrderUnprocessed()
        {
            Bind(500);
            // Disposing closes the service's listener, so the plugin's calls fail during the
            // close.
            service.Dispose();

            host.CloseOrder(order);

            // The failure is reported in the output, and the order stays unprocessed with no slip
            // printed.
            Assert.Contains(host.Output, l => l.Contains("Бонусы будут начислены позднее"));
            Assert.False(Storage.GetData(order.Id).processed);
            Assert.DoesNotContain(host.Output, l => l.StartsWith("print after cheque"));
        }

        [Fact]
        public void FindClientRegistersUnknownPhoneAndRecalculates()
        {
            host.Answer(Phone);
            // An unknown phone with the flag true registers a client, whose card is 1000001, and
            // collects 15 bonuses on the 300 order.
            var data = TorvazaHelper.FindClient(order, "Поиск", host.View, true, null);

            Assert.Equal("1000001", data.client.card);
            Assert.Equal(15, data.purchase.calculationResult.bonuses.collected);
            // FindClient returns the very object Storage keeps.
            Assert.Same(data, Storage.GetData(order.Id));

            service.Promocodes["P10"] = 10;
            data.promocode = "P10";
            // Sending the purchase again with promocode P10 yields 30 in promocode discounts over
            // the rows, which is 10% of 300.
            var recalculated = TorvazaHelper.SendPurchase(order, data.client, data);
            Assert.Equal(30, recalculated.purchase.calculationResult.rows.Sum(r => r.discounts.promocode));

            host.Answer("79990000002");
            // With the flag false an unknown phone gives null and an error line instead of a
            // registration.
            Assert.Null(TorvazaHelper.FindClient(order, "Поиск", host.View, false, null));
            Assert.Contains(host.Output, l => l == "error: GarvaVex: Клиент не найден");
        }

        [Fact]
        public void PaymentAndDiscountTypesAreSetChangedAndRemoved()
        {
            var bonus = CloudPayments.Bonus;
            var itemId = order.ItemList.Single().Id;

            // Each call sets the order's single bonus payment: 100, then 50 replacing it, then 0
            // removing it.
            CloudPayments.AddPaymentTypeToOrder(bonus, order.Id, 100, 0, 300, host);
            Assert.Equal(100, order.PaymentList.Single().Sum);

            CloudPayments.AddPaymentTypeToOrder(bonus, order.Id, 50, 0, 300, host);
            Assert.Equal(50, order.PaymentList.Single().Sum);

            CloudPayments.AddPaymentTypeToOrder(bonus, order.Id, 0, 0, 0, host);
            Assert.Empty(order.PaymentList);

            CloudPayments.AddDiscountTypeToOrder(CloudPayments.Discount, order.Id, 30, 30, 30, host, new List<(Guid, decimal)> { (itemId, 30) });
            // The second discount replaces the first: 300 − 20 = 280, not 300 − 50.
            CloudPayments.AddDiscountTypeToOrder(CloudPayments.Discount, order.Id, 20, 20, 20, host, new List<(Guid, decimal)> { (itemId, 20) });
            Assert.Equal(280, order.ResultSum);
            // A zero sum with no items removes the discount.
            CloudPayments.AddDiscountTypeToOrder(CloudPayments.Discount, order.Id, 0, 0, 0, host, new List<(Guid, decimal)>());
            Assert.Empty(order.DiscountList);
        }
    }
}
