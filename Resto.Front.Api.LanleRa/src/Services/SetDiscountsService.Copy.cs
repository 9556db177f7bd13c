/*
 * Asks the loyalty service for the benefits of the codes, gift codes and customers stored for an
 * order, reports which deals and assets could not be redeemed, and applies the returned discount
 * to the order. Invoke drives the sequence: read stored data, build the request through the
 * purchase builder, call the service, collect messages, store the response, then apply the
 * discount. Depending on settings, the discount is applied either as a named office discount
 * spread over order lines or as a payment item of a discount payment type. All work runs inside
 * one try block, so any exception is logged and the caller gets whatever errors and successes were
 * collected before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Environment = System.Environment;
using Extended = Resto.Front.Api.Editors.Extended;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class SetDiscountsService : ISetDiscountsService
    {
        private readonly IStorageService _storage;
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;
        private readonly ISettingsService _settings;
        private readonly IPaymentTypeService _paymentTypes;

        public SetDiscountsService(IStorageService storage, IGarvoliaService garvolia,
            IPurchaseBuilder purchaseBuilder, ISettingsService settings,
            IPaymentTypeService paymentTypes)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
            _settings = settings;
            _paymentTypes = paymentTypes;
        }
        
        /// <summary>
        /// Errors map a deal or asset name (or code) to a reason, and success holds readable
        /// redemption lines. Both start empty on every call, even when nothing is stored for the
        /// order.
        /// </summary>
        public void Invoke(IOrder order, IOperationService operations, out Dictionary<string, string> errors, out List<string> success)
        {
            PluginLog.StartMethod(PluginContext.Log);
            errors = new Dictionary<string, string>();
            success = new List<string>();
            try
            {
                PluginLog.DebugInfo(PluginContext.Log, "NavigateToPaymentScreen: order.Id is", order.Id);

                var data = _storage.GetData(order.Id);
                if (data == null)
                {
                    PluginLog.DebugError(PluginContext.Log, "data == null");
                    return;
                }
                
                PluginLog.DebugInfo(PluginContext.Log, "GetBenefitsRequest: " + order.Id);
                var request = BuildBenefitsRequest(data, order);
                
                // A null response is the only case reported as a network error. Other failures
                // reach the catch block.
                var response = _garvolia.GetBenefits(request);
                if (response == null)
                {
                    PluginLog.DebugError(PluginContext.Log, "response == null");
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

                // The response is stored before the status check, so it is kept even when no
                // discount is applied afterwards.
                _storage.SetBenefits(order.Id, response, true);
                if (errors.Count > 0)
                {
                    PluginLog.DebugError(PluginContext.Log, "errors", errors);
                }
                
                // получение суммы скидки
                if (response.status != "ok" || response.totalDiscountsSum >= 0)
                {
                    // The service returns discounts as a negative sum in hundredths, so zero or a
                    // positive value means there is nothing to apply.
                    PluginLog.DebugWarn(PluginContext.Log,
                        "response.status != \"ok\" || response.totalDiscountsSum >= 0");
                    return;
                }
                // установка скидки
                ApplyDiscount(order, operations, data, response);
            }
            catch (Exception e)
            {
                PluginLog.DebugError(PluginContext.Log, e);
            }
            PluginLog.FinishMethod(PluginContext.Log);
        }

        /// <summary>
        /// Plain codes are sent in the asset's code field and gift codes in its key field.
        /// Customers are sent as null when none are stored, and redeemAssets is left unset when
        /// there are no assets.
        /// </summary>
        private GetBenefitsRequest BuildBenefitsRequest(GarvoliaData data, IOrder order)
        {
            var assets = new List<Asset>();
            if (data.codes != null)
            {
                assets.AddRange(data.codes.Select(a => new Asset { code = a }));
            }

            if (data.giftCodes != null)
            {
                assets.AddRange(data.giftCodes.Select(a => new Asset { key = a }));
            }

            var result = new GetBenefitsRequest
            {
                customers = data.clients?.Count > 0 ? data.clients.Select(a => a.customer).ToList() : null,
                purchase = _purchaseBuilder.GetPurchase(order),
            };
            
            if (assets.Count > 0)
            {
                result.redeemAssets = assets.ToList();
            }

            return result;
        }

        private void ApplyDiscount(IOrder order, IOperationService operations, GarvoliaData data, GetBenefitsResponse response)
        {
            // Converts the negative hundredths into a positive currency amount, for example −2550
            // becomes 25.50.
            var discount = -response.totalDiscountsSum / 100M;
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
        /// Only deals that carry a nonRedeemableCause are reported, keyed by deal name.
        /// </summary>
        private static void AddDeals(Dictionary<string, string> errors, GetBenefitsResponse response)
        {
            PluginLog.StartMethod(PluginContext.Log);
            foreach (var deal in response.deals)
            {
                if (deal.nonRedeemableCause != null)
                {
                    errors.Add(deal.name, deal.nonRedeemableCause.message);
                }
            }
        }
        private static void AddRedeemAssets(Dictionary<string, string> errors,
            List<string> success, GetBenefitsResponse response)
        {
            PluginLog.StartMethod(PluginContext.Log);

            // Обработка ошибок в ответе
            foreach (var asset in response.redeemAssets)
            {
                // A non-redeemable asset is keyed by its name when it has one and by its code
                // otherwise. The first message for a key is kept, and a missing cause is stored as
                // an empty message.
                if (!asset.redeemable && !string.IsNullOrEmpty(asset.name))
                {
                    if (!errors.ContainsKey(asset.name))
                    {
                        errors.Add(asset.name, asset.nonRedeemableCause?.message ?? string.Empty);
                    }
                }
                else if (!asset.redeemable)
                {
                    if (!errors.ContainsKey(asset.code))
                    {
                        errors.Add(asset.code, asset.nonRedeemableCause?.message ?? string.Empty);
                    }
                }
                else
                {
                    // Describes the first benefit, so code "ABC" with type "discount" and sum 500
                    // gives "ABC: redeemed. discount: 5". With no benefits, the type and amount
                    // parts are empty.
                    string item = asset.code + ": redeemed. " + asset.benefits.FirstOrDefault()?.type + ": " 
                                  + (asset.benefits.FirstOrDefault()?.sum / 100M).ToString();
                    if (!success.Contains(item))
                        success.Add(item);
                }
            }
            PluginLog.FinishMethod(PluginContext.Log);
        }
        /// <summary>
        /// Sets the payment item of the given type to sum within the min and max bounds. It adds,
        /// changes or deletes the item so that the order matches the requested amount.
        /// </summary>
        private void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, 
            IOperationService operations)
        {
            PluginLog.StartMethod(PluginContext.Log);
            if (_settings.RoundSum)
            {
                // Rounds to the nearest 0.05 with halves rounded up: 12.37 gives 12.35 and 12.375
                // gives 12.40.
                sum = Math.Round(sum * 20, MidpointRounding.AwayFromZero) / 20;
                min = Math.Round(min * 20, MidpointRounding.AwayFromZero) / 20;
                max = Math.Round(max * 20, MidpointRounding.AwayFromZero) / 20;
            }

            PluginLog.DebugInfo(PluginContext.Log, "SetType, sum: " + sum);
            
            // The order is fetched again by id, so the payment lookup sees its current payments.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            var payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (payment != null)
            {
                // A zero sum removes an existing item of this type. A zero sum with no existing
                // item changes nothing and submits nothing.
                if (sum == 0)
                {
                    // Удаление скидки
                    PluginLog.DebugInfo(PluginContext.Log, "Delete type " + payment.Type.Name);
                    session.DeletePaymentItem(payment, order);
                }
                else
                {
                    PluginLog.DebugInfo(PluginContext.Log, "Change type " + payment.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, payment, order);
                }

                // Edits are submitted with credentials obtained from the default PIN.
                operations.SubmitChanges(session, operations.AuthenticateByPin(SettingsService.DefaultPin));
            }
            else if (sum != 0)
            {
                PluginLog.DebugInfo(PluginContext.Log, "add type " + type.Name);
                // A new item is added and then its bounds are set in the same session, so one
                // submit creates it already limited to the amount.
                var newPaymentItemStub = session.AddPaymentItem(sum, null, type, order, null);
                session.ChangePaymentItemSum(sum, min, max, newPaymentItemStub, order);
                operations.SubmitChanges(session, operations.AuthenticateByPin(SettingsService.DefaultPin));
            }
            PluginLog.FinishMethod(PluginContext.Log);
        }

        private void SetOfficeDiscount(
            IOrder order, IOperationService operations, decimal discount, GetBenefitsResponse benefitsResponse)
        {
            // The discount type is matched by its configured name. Without such a type no office
            // discount is applied.
            var discountType = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(x => x.Name == _settings.NameOfficeDiscount);
            if (discountType == null)
            {
                PluginLog.DebugWarn(PluginContext.Log, "discountType is null");
                return;
            }

            var existingDiscount = order.Discounts.FirstOrDefault(x => x.DiscountType.Name == _settings.NameOfficeDiscount);
            if (existingDiscount != null)
            {
                PluginLog.DebugInfo(PluginContext.Log, "Removing existing discount before update");
                // Any earlier discount of this type is removed first, and the order is reloaded so
                // that the next calls work on its updated state.
                operations.DeleteDiscount(existingDiscount, order, PluginContext.Operations.GetDefaultCredentials());
                order = operations.GetOrderById(order.Id);
            }
            
            // установка скидки по сумме
            operations.AddFlexibleSumDiscount(discount, discountType, order,
                PluginContext.Operations.GetDefaultCredentials());
            
            // список блюд на которые распространиться скидка
            var items = new List<(Guid orderItemId, decimal sum)>();
            // Gathers per-line amounts from the extendedData of each asset benefit. LineId must
            // parse as a Guid, and amounts are made positive and converted from hundredths.
            foreach (var asset in benefitsResponse.redeemAssets ?? new List<RedeemAsset>())
            {
                foreach (var benefit in asset.benefits)
                {
                    var i = benefit.extendedData.Select(d =>
                        (guid: Guid.Parse(d.item.LineId), discount: Math.Abs(d.discount / 100M)));
                    items.AddRange(i);
                }
            }
            
            // The order is reloaded after the flexible discount was added, and then that discount
            // is limited to the collected lines.
            order = operations.GetOrderById(order.Id);
            operations.ChangeSelectiveDiscount(items, order, discountType,
                PluginContext.Operations.GetDefaultCredentials());
        }

        /// <summary>
        /// Orders with stored clients use the Discount payment type, and anonymous orders use
        /// DiscountAnonymous. If the matching type is not configured, nothing is applied.
        /// </summary>
        private void SetPaymentDiscount(IOrder order, IOperationService operations, GarvoliaData data, decimal discount)
        {
            if (data.clients?.Count > 0)
            {
                PluginLog.DebugInfo(PluginContext.Log, "data.clients?.Count > 0");
                if (_paymentTypes.Discount != null)
                {
                    // Passing the discount as sum, min and max fixes the payment item to exactly
                    // that amount.
                    SetType(_paymentTypes.Discount, order.Id, discount, discount, discount, operations);
                }
            }
            else if (_paymentTypes.DiscountAnonymous != null)
            {
                SetType(_paymentTypes.DiscountAnonymous, order.Id, discount, discount, discount, operations);
            }
        }
    }
}
