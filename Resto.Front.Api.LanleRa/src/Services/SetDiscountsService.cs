/*
 * Recalculates a loyalty discount for an open order and writes it back onto the order. Invoke
 * reads the stored loyalty data for the order and builds a benefits request from its codes, gift
 * codes, customers and the current purchase. It collects per-deal and per-asset messages into the
 * errors and success outputs, then stores the new response. Only a negative total discount that
 * differs from the last stored benefits, or is not yet on the order, gets applied. Depending on
 * settings it is applied either as a named office discount spread over order lines, or as a
 * discount payment item whose type depends on whether customers are attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.LanleRa.Services.Cfg;
using ISettingsService = Resto.Front.Api.LanleRa.Services.Cfg.ISettingsService;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class SetDiscountsService : ISetDiscountsService
    {
        private readonly IStorageService _storage;
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;
        private readonly ISettingsService _settings;
        private readonly IPaymentTypeService _paymentTypes;

        public SetDiscountsService(IStorageService storage, IGarvoliaService garvolia, IPurchaseBuilder purchaseBuilder, ISettingsService settings, IPaymentTypeService paymentTypes)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
            _settings = settings;
            _paymentTypes = paymentTypes;
        }

        public void Invoke(IOrder order, IOperationService operations, out Dictionary<string, string> errors, out List<string> success)
        {
            PluginLog.StartMethod(PluginContext.Log);

            // Both outputs are assigned before anything else, so the caller always gets empty
            // collections even when the method returns early or an exception is caught and only
            // logged.
            errors = new Dictionary<string, string>();
            success = new List<string>();

            try
            {
                PluginLog.DebugInfo(PluginContext.Log, $"NavigateToPaymentScreen: order.Id is", order.Id);

                GarvoliaData data = _storage.GetData(order.Id);

                // Without stored data there is nothing to ask for, so the method ends with no
                // errors and no success lines.
                if (data == null)
                {
                    PluginLog.DebugError(PluginContext.Log, $"{nameof(data)} == null");

                    return;
                }

                PluginLog.DebugInfo(PluginContext.Log, "GetBenefitsRequest: " + order.Id);

                GetBenefitsRequest request = BuildBenefitsRequest(data, order);

                GetBenefitsResponse response = _garvolia.GetBenefits(request);

                if (response == null)
                {
                    PluginLog.DebugError(PluginContext.Log, $"{nameof(response)} == null");

                    errors.Add("Network error", "Something went wrong");
                    return;
                }

                PluginLog.DebugInfo(PluginContext.Log, "GetBenefits response", response);

                if (response.deals != null)
                {
                    AddDeals(errors, response);
                }
                if (response.redeemAssets != null)
                {
                    AddRedeemAssets(errors, success, response);
                }

                // This compares the new response with the benefits saved by the previous call, so
                // it has to run before the new response is stored.
                bool alreadyUpToDate = DiscountUpToDate(order, data, response);

                // The response is stored even when it later turns out not to be applied, so the
                // next call compares against it.
                _storage.SetBenefits(order.Id, response);

                // Collected errors only get logged here; they do not stop the discount from being
                // applied.
                if (errors.Count > 0)
                {
                    PluginLog.DebugError(PluginContext.Log, $"{nameof(errors)}", errors);
                }

                // The service reports discounts as a negative sum, so zero or a positive total
                // means there is nothing to apply.
                if (response.status != "ok" || response.totalDiscountsSum >= 0)
                {
                    PluginLog.DebugWarn(PluginContext.Log, $"{nameof(response)}.{nameof(response.status)} != \"ok\" || {nameof(response)}.{nameof(response.totalDiscountsSum)} >= 0");

                    return;
                }

                // Skip discount operation if results are not changed and discount is already on Order.
                if (alreadyUpToDate)
                {
                    PluginLog.DebugInfo(PluginContext.Log, "Benefits are unchanged and the discount is already on the order, nothing to do");
                    return;
                }

                ApplyDiscount(order, operations, data, response);
            }
            catch (Exception e)
            {
                PluginLog.DebugError(PluginContext.Log, e);
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }

        /// <summary>
        /// Gift codes go into the asset key and plain codes into the asset code. Customers stay
        /// null when there are no clients, and redeemAssets is only set when at least one code
        /// exists.
        /// </summary>
        private GetBenefitsRequest BuildBenefitsRequest(GarvoliaData data, IOrder order)
        {
            List<Asset> redeemAssets = new List<Asset>();
            if (data.codes != null)
            {
                redeemAssets.AddRange(data.codes.Select(a => new Asset { code = a }));
            }
            if (data.giftCodes != null)
            {
                redeemAssets.AddRange(data.giftCodes.Select(a => new Asset { key = a }));
            }

            GetBenefitsRequest getBenefitsRequest = new GetBenefitsRequest
            {
                customers = data.clients?.Count > 0 ? data.clients.Select(a => a.customer).ToList() : null,
                purchase = _purchaseBuilder.GetPurchase(order)
            };

            if (redeemAssets.Count > 0)
            {
                getBenefitsRequest.redeemAssets = redeemAssets.ToList();
            }

            return getBenefitsRequest;
        }

        private void ApplyDiscount(IOrder order, IOperationService operations, GarvoliaData data, GetBenefitsResponse response)
        {
            // The total is a negative amount in minor units, so negating it and dividing by 100
            // gives a positive money value: -1250 becomes 12.50.
            decimal discount = -response.totalDiscountsSum / 100m;

            if (_settings.UseOfficeDiscount)
            {
                SetOfficeDiscount(order, operations, discount, response);
            }
            else
            {
                SetPaymentDiscount(order, operations, data, discount);
            }
        }

        /// <summary>
        /// The discount counts as up to date only when the benefits are unchanged and the order
        /// already carries it. In office mode that means a discount with the configured name. In
        /// payment mode it means a payment of the type DiscountPaymentType picks.
        /// </summary>
        private bool DiscountUpToDate(IOrder order, GarvoliaData data, GetBenefitsResponse response)
        {
            if (!BenefitsComparer.AreEqual(response, data.benefits))
            {
                return false;
            }

            if (_settings.UseOfficeDiscount)
            {
                return order.Discounts.Any(x => x.DiscountType.Name == _settings.NameOfficeDiscount);
            }

            var paymentType = DiscountPaymentType(data);
            return paymentType != null && order.Payments.Any(x => x.Type.Id == paymentType.Id);
        }

        /// <summary>
        /// Orders with at least one client use the named discount payment type. Orders with no
        /// clients, or a null list, use the anonymous one.
        /// </summary>
        private IPaymentType DiscountPaymentType(GarvoliaData data)
        {
            return (data.clients?.Count ?? 0) > 0 ? _paymentTypes.Discount : _paymentTypes.DiscountAnonymous;
        }

        /// <summary>
        /// Only deals that carry a non-redeemable cause and a non-empty name are reported. The
        /// first message for each name is kept and later duplicates are ignored.
        /// </summary>
        private static void AddDeals(Dictionary<string, string> errors, GetBenefitsResponse response)
        {
            PluginLog.StartMethod(PluginContext.Log);

            foreach (Deal deal in response.deals)
            {
                if (deal.nonRedeemableCause != null && !string.IsNullOrEmpty(deal.name) && (errors.ContainsKey(deal.name) == false))
                {
                    errors.Add(deal.name, deal.nonRedeemableCause.message);
                }
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }

        /// <summary>
        /// Non-redeemable assets are reported under their name, or under their code when the name
        /// is empty, with an empty message when no cause is given. Redeemable assets produce one
        /// success line each, with duplicate lines dropped.
        /// </summary>
        private static void AddRedeemAssets(Dictionary<string, string> errors, List<string> success, GetBenefitsResponse response)
        {
            PluginLog.StartMethod(PluginContext.Log);

            foreach (RedeemAsset redeemAsset in response.redeemAssets)
            {
                if (!redeemAsset.redeemable && !string.IsNullOrEmpty(redeemAsset.name))
                {
                    if (errors.ContainsKey(redeemAsset.name) == false)
                    {
                        errors.Add(redeemAsset.name, redeemAsset.nonRedeemableCause?.message ?? string.Empty);
                    }
                }
                else if (!redeemAsset.redeemable)
                {
                    if (errors.ContainsKey(redeemAsset.code) == false)
                    {
                        errors.Add(redeemAsset.code, redeemAsset.nonRedeemableCause?.message ?? string.Empty);
                    }
                }
                else
                {
                    // Only the first benefit of the asset is shown, with its sum in minor units
                    // divided by 100: a benefit sum of 500 appears as 5.
                    string successLine = redeemAsset.code + ": redeemed. " + redeemAsset.benefits.FirstOrDefault()?.type + ": " + redeemAsset.benefits.FirstOrDefault()?.sum / 100m;

                    if (!success.Contains(successLine))
                    {
                        success.Add(successLine);
                    }
                }
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }

        /// <summary>
        /// Puts a payment item of the given type onto the order with a fixed sum. It re-reads the
        /// order by id, and then deletes, changes, adds or leaves alone the first item of that
        /// type. Changes are submitted under the default PIN.
        /// </summary>
        private void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            PluginLog.StartMethod(PluginContext.Log);

            // Rounding to the nearest 0.05: 12.47 * 20 = 249.4, which rounds to 249 and gives
            // 12.45, while 12.475 gives 249.5, rounds away from zero to 250 and gives 12.50.
            if (_settings.RoundSum)
            {
                sum = Math.Round(sum * 20.0m, MidpointRounding.AwayFromZero) / 20;
                min = Math.Round(min * 20.0m, MidpointRounding.AwayFromZero) / 20;
                max = Math.Round(max * 20.0m, MidpointRounding.AwayFromZero) / 20;
            }

            PluginLog.DebugInfo(PluginContext.Log, "SetType, sum: " + sum);

            IOrder order = PluginContext.Operations.GetOrderById(orderId);

            IEditSession session = operations.CreateEditSession();

            IPaymentItem paymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

            if (paymentItem != null)
            {
                // A zero sum removes the existing item instead of leaving a zero payment.
                if (sum == 0)
                {
                    PluginLog.DebugInfo(PluginContext.Log, "Delete type " + paymentItem.Type.Name);
                    session.DeletePaymentItem(paymentItem, order);
                }
                else
                {
                    // When the sum already matches, the method returns without submitting the
                    // created session.
                    if (paymentItem.Sum == sum)
                    {
                        PluginLog.DebugInfo(PluginContext.Log, $"Type {paymentItem.Type.Name} already has sum {sum}, skip");
                        PluginLog.FinishMethod(PluginContext.Log);
                        return;
                    }

                    PluginLog.DebugInfo(PluginContext.Log, "Change type " + paymentItem.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, paymentItem, order);
                }

                operations.SubmitChanges(session, operations.AuthenticateByPin(SettingsService.DefaultPin));
            }
            else
            {
                // With no existing item and a zero sum nothing is added and nothing is submitted.
                if (sum != 0)
                {
                    PluginLog.DebugInfo(PluginContext.Log, "add type " + type.Name);

                    // The new item is added and then given the same sum together with its min and
                    // max bounds, all in one session.
                    var newPaymentItemStub = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, newPaymentItemStub, order);
                    operations.SubmitChanges(session, operations.AuthenticateByPin(SettingsService.DefaultPin));
                }
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }

        /// <summary>
        /// Замена скидки на сумму по офисной скидке (ранее для выдачи скидки по карте лояльности использовалась способ оплаты)
        /// </summary>
        private void SetOfficeDiscount(IOrder order, IOperationService operations, decimal discount, GetBenefitsResponse benefitsResponse)
        {
            // The discount type is found by the configured name. Without it, nothing is removed or
            // added.
            var discountTypes = PluginContext.Operations.GetDiscountTypes();
            var discountType = discountTypes.FirstOrDefault(x => x.Name == _settings.NameOfficeDiscount);

            if (discountType is null)
            {
                PluginLog.DebugWarn(PluginContext.Log, $"{nameof(discountType)} is null");
                return;
            }

            var currentDiscount = order.Discounts.FirstOrDefault(x => x.DiscountType.Name == _settings.NameOfficeDiscount);

            // Any existing discount of that type is deleted before the new one is added. The order
            // is then re-read so the following calls work on the updated state.
            if (currentDiscount != null)
            {
                PluginLog.DebugInfo(PluginContext.Log, "Removing existing discount before update");
                operations.DeleteDiscount(currentDiscount, order, PluginContext.Operations.GetDefaultCredentials());
                order = operations.GetOrderById(order.Id);
            }

            operations.AddFlexibleSumDiscount(discount, discountType, order, PluginContext.Operations.GetDefaultCredentials());

            var discountedItems = GetDiscountedItems(benefitsResponse);
            // The order is re-read after the flexible discount is added so the selective split is
            // applied to the order that already holds it.
            order = operations.GetOrderById(order.Id);
            operations.ChangeSelectiveDiscount(discountedItems, order, discountType, PluginContext.Operations.GetDefaultCredentials());
        }

        /// <summary>
        /// Gathers one (line id, amount) pair from the extended data of every benefit in all redeem
        /// assets and all deals. The same line can appear several times.
        /// </summary>
        private  static List<(Guid itemId, decimal discountSum)> GetDiscountedItems(GetBenefitsResponse benefitsResponse)
        {
            var result = new List<(Guid, decimal)>();
            if (benefitsResponse.redeemAssets != null)
            {
                foreach (var redeemAsset in benefitsResponse.redeemAssets)
                {
                    GetDiscountedItemsFromBenefits(redeemAsset.benefits, result);
                }
            }
            if (benefitsResponse.deals != null)
            {
                foreach (var deal in benefitsResponse.deals)
                {
                    GetDiscountedItemsFromBenefits(deal.benefits, result);
                }
            }
            return result;
        }

        private static void GetDiscountedItemsFromBenefits(IEnumerable<Benefit> benefits, List<(Guid itemId, decimal discountSum)> discountedItems)
        {
            foreach (var benefit in benefits)
            {
                // The line id is parsed as a Guid and the discount is in minor units, taken as a
                // positive money value: -250 becomes 2.50.
                var items = benefit.extendedData.Select(d => (Guid.Parse(d.item.LineId), Math.Abs((decimal)d.discount / 100)));
                discountedItems.AddRange(items);
            }
        }

        /// <summary>
        /// Скидка от сервера по способу оплаты
        /// </summary>
        private void SetPaymentDiscount(IOrder order, IOperationService operations, GarvoliaData data, decimal discount)
        {
            IPaymentType paymentType = DiscountPaymentType(data);
            if (paymentType is null)
            {
                PluginLog.DebugWarn(PluginContext.Log, "Discount payment type is not configured");
                return;
            }
            // Passing the discount as sum, min and max pins the payment item to exactly that
            // amount.
            SetType(paymentType, order.Id, discount, discount, discount, operations);
        }
    }
}
