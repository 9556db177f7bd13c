/*
 * Handles the host's receipt-printing notification and returns a footer printed after the receipt
 * with the order's loyalty details. StartAsync subscribes Invoke and StopAsync disposes that
 * subscription. Invoke skips orders whose trimmed origin name is on the excluded list, then reads
 * the stored loyalty data and derives the client's balance. GetXElementFooter turns these into the
 * footer and calls AppendGuestAssets for coupon lines. Any exception is logged and yields null,
 * which leaves the receipt unchanged.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    /// <summary>
    /// Appends loyalty details to the receipt: coupons, the balance before the operation, the
    /// amount redeemed and guest names.
    /// </summary>
    [UsedImplicitly]
    sealed class CashChequePrinting : IHostedService
    {
        #region Fields

        /// <summary>
        /// Holds per-order loyalty data saved earlier; when it is missing, the footer carries only
        /// the heading.
        /// </summary>
        private readonly IStorageService _storage;
        private readonly ISettingsService _settings;
        private readonly IPaymentTypeService _paymentTypes;
        private IDisposable _subscription;

        #endregion
        private const string QRUrl = "https://qr.comosense.com/location/";
        #region Constructors

        [UsedImplicitly]
        public CashChequePrinting(
            IStorageService storage,
            ISettingsService settings,
            IPaymentTypeService paymentTypes)
        {
            _storage = storage;
            _settings = settings;
            _paymentTypes = paymentTypes;
        }
        #endregion
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscription = PluginContext.Notifications.CashChequePrinting.Subscribe(Invoke);
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription.Dispose();
            return Task.CompletedTask;
        }
        #region Methods
        public CashCheque Invoke(Guid OrderId)
        {
            // StartMethod and FinishMethod bracket the call in the log on both the success and the
            // error path.
            PluginLog.StartMethod(PluginContext.Log);
            try
            {
                var order = PluginContext.Operations.GetOrderById(OrderId);

                PluginContext.Log.Info("CashChequePrinting " + OrderId + ", originName: " + order.OriginName);

                // A null origin skips the exclusion check; otherwise the trimmed name is looked up
                // in ExcludedOrderSources.
                if (order.OriginName != null)
                {
                    // Orders from excluded sources get no loyalty footer.
                    if (_settings.ExcludedOrderSources.Contains(order.OriginName?.Trim()))
                    {
                        PluginContext.Log.Info("Origin name in excluded list");
                        return null;
                    }
                }

                var data = _storage.GetData(OrderId);
                // Null here means there is no stored data; otherwise only the first stored
                // client's monetary balance is used.
                decimal? client_balance = null;

                if (data != null)
                {
                    // Stored data with no balance prints as 0; with no stored data the balance
                    // stays null and the balance lines are skipped.
                    client_balance = data.clients?.FirstOrDefault()?.pointsBalance?.balance?.monetary ?? 0;
                }

                // A footer is returned for every order that is not excluded, even one with no
                // stored data.
                var doc = GetXElementFooter(order, data, client_balance);
                PluginLog.FinishMethod(PluginContext.Log);
                return new CashCheque { AfterCheque = doc };

            }
            catch (Exception ex)
            {
                PluginLog.DebugError(PluginContext.Log, ex);
                PluginLog.FinishMethod(PluginContext.Log, "return null");
                return null;
            }
        }
        
        /// <summary>
        /// Builds the footer in this order: the DiscountText heading, coupon lines, the balance
        /// before the operation, the amount redeemed, guest names, then an np element.
        /// </summary>
        private XElement GetXElementFooter(IOrder order, GarvoliaData data, decimal? old_balance)
        {
            // Balances are kept in hundredths, so 2500 prints as 25.
            int OLD_CONVERTER = 100;
            // Uses the first payment whose type is either configured discount type; its Sum is the
            // amount redeemed.
            var discountPayment = order.Payments.FirstOrDefault(a => _paymentTypes.Discount?.Id == a.Type.Id || _paymentTypes.DiscountAnonymous?.Id == a.Type.Id);

            XElement doc = new XElement("left");
            doc.Add(new XElement("center", _settings.DiscountText));

            // Both coupon lines and guest names require PrintGuestName to be set and stored data
            // to exist.
            if (_settings.PrintGuestName && data != null)
            {
                AppendGuestAssets(data, doc);
            }

            if (old_balance != null)
            {
                // For example, an old_balance of 2500 divided by OLD_CONVERTER prints 25, and
                // because this is decimal division, 2550 prints 25.5.
                doc.Add(new XElement("pair", new XAttribute("left", _settings.BeforeOperationText),
                                                            new XAttribute("right", old_balance / OLD_CONVERTER)));
                // Redemption is printed only together with a known balance.
                if (discountPayment != null)
                {
                    // The payment Sum is printed unchanged, without the division by 100 that is
                    // applied to the balance.
                    doc.Add(new XElement("pair", new XAttribute("left", _settings.RedemptionText),
                                                            new XAttribute("right", discountPayment.Sum)));
                }
            }

            if (_settings.PrintGuestName && data != null)
            {
                foreach (var client in data?.clients)
                {
                    // A null first or last name joins as an empty string, so the printed name can
                    // keep a leading or trailing space.
                    var name = client.firstName + " " + client.lastName;

                    doc.Add(new XElement("pair", new XAttribute("left", _settings.DefaultGuestText),
                                                                new XAttribute("right", name)));
                }
            }

            doc.Add(new XElement("np"));
            // Logs the finished footer serialized to JSON, so the printed content can be traced.
            PluginContext.Log.Info("Printing: " + JsonConvert.SerializeObject(doc));
            return doc;
        }

        private void AppendGuestAssets(GarvoliaData data, XElement doc)
        {
            // Coupons are listed only when gift codes were used, and only the client assets whose
            // key matches one of them.
            if (data?.giftCodes == null) { return; }

            // Each client may hold several matching assets, and each one prints as its own line
            // with DefaultCouponName and the asset's name.
            foreach (var client in data?.clients)
            {
                // A null client or a null asset list yields no lines instead of throwing.
                var assetsByClient = client?.assets?.Where(assetByClient => data.giftCodes.Contains(assetByClient.key)) ?? Enumerable.Empty<Asset>();
                foreach (var assetByClient in assetsByClient)
                {
                    doc.Add(new XElement("pair", new XAttribute("left", _settings.DefaultCouponName),
                                                            new XAttribute("right", assetByClient.name)));
                }
            }
        }

        #endregion
    }
}
