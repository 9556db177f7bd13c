/*
 * Turns a front-office order into the loyalty-service Purchase payload, and flattens a benefits
 * response into RedeemA entries. GetPurchase builds the order header and totals, takes the line
 * items from the order-items factory and payments from the order itself, then appends amounts
 * stored earlier for the order as negative payment means. GetAssets and GetDeals are independent
 * helpers that read only the benefits response passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Services.ItemFactory;
using Resto.Front.Api.LanleRa.Storages;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class PurchaseBuilder : IPurchaseBuilder
    {
        #region Dependency injection / Конструктор
        private readonly ISettingsService _settings;
        private readonly IPaymentTypeService _paymentTypes;
        private readonly IOrderItemsFactory _orderItemsFactory;
        private readonly IStorageService _storage;

        public PurchaseBuilder(ISettingsService settings, IPaymentTypeService paymentTypes,
            IOrderItemsFactory orderItemsFactory, IStorageService storage)
        {
            _settings = settings;
            _paymentTypes = paymentTypes;
            _orderItemsFactory = orderItemsFactory;
            _storage = storage;
        }
        #endregion

        /// <summary>
        /// Emits one RedeemA per benefit of each redeemable asset, copying the asset key and the
        /// benefit sum unchanged. An asset with null benefits adds nothing, and a null asset list
        /// gives an empty list.
        /// </summary>
        public List<RedeemA> GetAssets(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetAssets");
            var result = new List<RedeemA>();
            if (benefits.redeemAssets != null)
            {
                foreach (var asset in benefits.redeemAssets.Where(a => a.redeemable))
                {
                    if (asset.benefits != null)
                    {
                        foreach (var bonus in asset.benefits)
                        {
                            result.Add(new RedeemA { key = asset.key, appliedAmount = bonus.sum });
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Works like GetAssets, but a deal counts as usable when it has no nonRedeemableCause
        /// rather than by a redeemable flag.
        /// </summary>
        public List<RedeemA> GetDeals(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetDeals");
            var result = new List<RedeemA>();
            if (benefits.deals != null)
            {
                foreach (var deal in benefits.deals.Where(a => a.nonRedeemableCause == null))
                {
                    if (deal.benefits != null)
                    {
                        foreach (var bonus in deal.benefits)
                        {
                            result.Add(new RedeemA { key = deal.key, appliedAmount = bonus.sum });
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// The response is optional: it is passed on to the items factory, and it decides whether
        /// the finished purchase is written to the log.
        /// </summary>
        public Purchase GetPurchase(IOrder order, GetBenefitsResponse response = null)
        {
            PluginLog.StartMethod(PluginContext.Log);
            // Money fields are in hundredths, scaled by 100 and truncated by the int cast, so
            // 12.345 becomes 1234.
            var purchase = new Purchase { transactionId = order.Id.ToString(), openTime = order.OpenTime };
            if (_settings.UseOfficeDiscount)
            {
                // With office discounts, the total is FullSum less every applied discount, for
                // example 500 − 50 gives 45000, instead of the order's ResultSum.
                var discountSum = order.AppliedDiscounts.Sum(x => x.DiscountSum);
                purchase.totalAmount = (int)((order.FullSum - discountSum) * 100);
            }
            else
            {
                purchase.totalAmount = (int)(order.ResultSum * 100);
            }

            // Combines the order type and origin, as in "Delivery, Web". With no origin only the
            // type name is used, and with a null type the result starts with ", ".
            purchase.orderType = order.OrderType?.Name + (string.IsNullOrEmpty(order.OriginName) ? "" : ", " + order.OriginName);
            purchase.employee = order.Waiter?.Name;

            purchase.items = _orderItemsFactory.GetOrderItems(order, response).ToList();
            // Tax is sent only when prices exclude VAT. Items with no tax amount count as 0.
            purchase.totalTaxAmount = _settings.VatIncluded ? null : purchase.items?.Sum(i => i.TotalTaxAmount ?? 0);

            purchase.meansOfPayment = new List<PaymentMean>();
            foreach (var payment in order.Payments)
            {
                // Cash payments become "cash" entries, card payments become "card" entries, and
                // the bonus type and other kinds add no entry here.
                if (payment.Type.Kind == Data.Payments.PaymentTypeKind.Cash)
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = "cash",
                        amount = (int)(payment.Sum * 100),
                    });
                }
                else if (payment.Type.Id == _paymentTypes.Bonus?.Id)
                {
                }
                else
                {
                    if (payment.Type.Kind == Data.Payments.PaymentTypeKind.Card)
                    {
                        purchase.meansOfPayment.Add(new PaymentMean
                        {
                            type = "card",
                            amount = (int)(payment.Sum * 100),
                        });
                    }
                }
            }

            // Payments stored for this order are appended per type with their amounts summed and
            // negated, so stored amounts of 100 and 50 give −150.
            var payments = _storage.GetData(order.Id)?.payments;
            if (payments != null)
            {
                foreach (var paymentResponse in payments)
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = paymentResponse.type,
                        amount = -paymentResponse.payments.Sum(a => a.amount),
                    });
                }
            }
            
            // The whole purchase is logged only when a response was supplied.
            if (response != null)
            {
                PluginLog.FinishMethod(PluginContext.Log, nameof(purchase), purchase);
            }
            else
            {
                PluginLog.FinishMethod(PluginContext.Log);
            }
            return purchase;
        }
    }
}
