/*
 * Handles the host's bill-printing notification. For an order with stored loyalty data, it asks
 * the loyalty service for the order's benefits and returns a footer that shows the discount and
 * the reduced total. StartAsync subscribes Invoke and StopAsync disposes that subscription, so
 * StartAsync must run before StopAsync. Invoke turns the stored members, codes and gift codes,
 * plus a purchase built from the live order, into one benefits request. It returns null when there
 * is no stored data, no discount, no configured discount payment type, or an error.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Cheques;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    /// <summary>
    /// Adds a discount line and a reduced total to the bill footer, using the benefits the loyalty
    /// service reports for the order's members and codes.
    /// </summary>
    [UsedImplicitly]
    sealed class BillChequePrinting : IHostedService
    {
        #region Fields

        /// <summary>
        /// Holds the per-order loyalty data (clients, codes, gift codes) saved earlier; Invoke adds
        /// nothing for an order without it.
        /// </summary>
        readonly IStorageService _storage;
        readonly IGarvoliaService _garvolia;
        readonly IPurchaseBuilder _purchaseBuilder;
        readonly ISettingsService _settings;
        readonly IPaymentTypeService _paymentTypes;
        /// <summary>
        /// Set in StartAsync and disposed in StopAsync; it keeps the bill-printing subscription
        /// alive in between.
        /// </summary>
        private IDisposable _subscription;

        #endregion

        public BillChequePrinting(
            IStorageService storage,
            IGarvoliaService garvolia,
            IPurchaseBuilder purchaseBuilder,
            ISettingsService settings,
            IPaymentTypeService paymentTypes)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
            _settings = settings;
            _paymentTypes = paymentTypes;
        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The host calls Invoke with the order id whenever a bill for that order is printed,
            // and the returned BillCheque or null decides what is added.
            _subscription = PluginContext.Notifications.BillChequePrinting.Subscribe(Invoke);
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscription.Dispose();
            return Task.CompletedTask;
        }

        public BillCheque Invoke(Guid orderId)
        {
            try
            {
                var data = _storage.GetData(orderId);
                // The live order is needed both for building the purchase and for ResultSum in the
                // printed total.
                var order = PluginContext.Operations.GetOrderById(orderId);

                if (data != null)
                {
                    // Plain codes go into Asset.code and gift codes into Asset.key; either list
                    // may be null and is then skipped.
                    var assets = new List<Asset>();
                    if (data.codes != null)
                        assets.AddRange(data.codes.Select(a => new Asset() { code = a }));

                    if (data.giftCodes != null)
                        assets.AddRange(data.giftCodes.Select(a => new Asset() { key = a }));

                    var benefitsRequest = new GetBenefitsRequest()
                    {
                        customers = data.clients.Select(a => a.customer).ToList()
                    };

                    // An empty customer list is sent as null rather than empty, just as
                    // redeemAssets is set only when at least one asset exists.
                    if (benefitsRequest.customers.Count == 0)
                        benefitsRequest.customers = null;

                    // The purchase is built from the current order, with null passed as the second
                    // argument.
                    benefitsRequest.purchase = _purchaseBuilder.GetPurchase(order, null);

                    if (assets.Count > 0)
                        benefitsRequest.redeemAssets = assets;

                    var benefits = _garvolia.GetBenefits(benefitsRequest);

                    // Discounts come back as a negative sum in hundredths; zero or positive means
                    // no discount, so the bill is left unchanged.
                    if (benefits != null && benefits.status == "ok" && benefits.totalDiscountsSum < 0)
                    {
                        // Example: totalDiscountsSum of -1250 gives a discount of 12.5.
                        decimal discount = (decimal)(-benefits.totalDiscountsSum) / 100;

                        // The footer is added only when a discount payment type is configured.
                        if (_paymentTypes.Discount != null || _paymentTypes.DiscountAnonymous != null)
                        {
                            XElement docDiscount = new XElement("doc");
                            docDiscount.Add(new XElement("pair", new XAttribute("left", _settings.DiscountText), new XAttribute("right", discount)));
                            // The printed total is ResultSum minus the discount, so a ResultSum of
                            // 100 with a discount of 12.5 prints 87.5.
                            docDiscount.Add(new XElement("pair", new XAttribute("left", "Total to pay:"), new XAttribute("right", order.ResultSum - discount)));                                   
                            docDiscount.Add(new XElement("np"));

                            return new BillCheque
                            {
                                BeforeFooter = docDiscount,
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, then falls through to
                // the null return below.
                PluginContext.Log.Error(ex.ToString());
            }

            // Null leaves the bill as the host prints it; this is also the result after any
            // exception.
            return null;
        }
    }
}
