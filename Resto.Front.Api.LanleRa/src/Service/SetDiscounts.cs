/*
 * Computes a loyalty discount for an order and applies it to the order. Invoke builds a
 * GetBenefits request from the order's stored clients, codes and gift codes plus its purchase, and
 * collects per-deal and per-asset messages into errors and success. It stores the response, then
 * applies the total either as a named flexible discount with per-line amounts or as a payment
 * item, chosen by a setting. Service sums are in minor units and negative for discounts. SetType
 * is public and performs the add, change or delete of a payment item under a PIN-authenticated
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Properties;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.LanleRa.Subscriptions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;

#pragma warning disable SA1600 // Elements should be documented

namespace Resto.Front.Api.LanleRa.Service
{
    internal static class SetDiscounts
    {
        /// <summary>
        /// The PIN setting is passed to AuthenticateByPin whenever SetType submits a payment edit session.
        /// </summary>
        private static string _authenticatePin => Settings.Default.pin;

        /// <summary>
        /// errors and success are created before any work, so callers get empty collections on
        /// every early return; exceptions are logged and swallowed.
        /// </summary>
        public static void Invoke(IOrder order, IOperationService operations, out Dictionary<string, string> errors, out List<string> success)
        {
            PluginLog.StartMethod();
            errors = new Dictionary<string, string>();
            success = new List<string>();
            try
            {
                PluginLog.DebugInfo("NavigateToPaymentScreen: order.Id is", order.Id);
                var data = Storage.GetData(order.Id);
                if (data == null)
                {
                    PluginLog.DebugError("data == null");
                    return;
                }

                var assets = new List<Asset>();
                if (data.codes != null)
                {
                    // Plain codes are sent in Asset.code, gift codes in Asset.key.
                    assets.AddRange(data.codes.Select(a => new Asset() { code = a }));
                }

                if (data.giftCodes != null)
                {
                    assets.AddRange(data.giftCodes.Select(a => new Asset() { key = a }));
                }

                PluginLog.DebugInfo("GetBenefitsRequest: " + order.Id);
                var request = new GetBenefitsRequest { customers = data.clients.Select(a => a.customer).ToList() };
                // An order with no stored clients sends customers as null rather than an empty
                // list.
                if (request.customers.Count == 0)
                {
                    request.customers = null;
                }

                request.purchase = GarvoliaOperations.GetPurchase(order);
                if (assets.Count > 0)
                {
                    if (request.redeemAssets == null)
                    {
                        request.redeemAssets = new List<Asset>();
                    }

                    request.redeemAssets.AddRange(assets);
                }

                var response = Garvolia.GetBenefits(request);
                if (response == null)
                {
                    PluginLog.DebugError("response == null");
                    errors.Add("Network error", "Something went wrong");
                    return;
                }

                PluginLog.DebugInfo("GetBenefits response", response);
                if (response.deals != null)
                {
                    AddDeals(errors, response);
                }

                if (response.redeemAssets != null)
                {
                    AddRedeemAssets(errors, success, response);
                }

                // Benefits are stored even when messages were collected or the status is not ok.
                Storage.SetBenefits(order.Id, response);
                if (errors.Count > 0)
                {
                    PluginLog.DebugError("errors", errors);
                }

                // Only a negative total means a discount; zero or positive leaves the order
                // untouched.
                if (response == null || response.status != "ok" || response.totalDiscountsSum >= 0)
                {
                    PluginLog.DebugWarn("response == null || response.status != \"ok\" || response.totalDiscountsSum >= 0");
                    return;
                }

                // A total of -1250 becomes a price of 12.50.
                var price = (-response.totalDiscountsSum) / 100m;
                if (Settings.Default.UseOfficeDiscount)
                {
                    SetOfficeDiscount(order, operations, price, response);
                }
                else
                {
                    SetPaymentDiscount(order, operations, data, price);
                }
            }
            catch (Exception e)
            {
                PluginLog.DebugError(e);
            }

            PluginLog.FinishMethod();
        }

        private static void AddDeals(Dictionary<string, string> errors, GetBenefitsResponse response)
        {
            PluginLog.StartMethod();
            foreach (var deal in response.deals)
            {
                // ContainsKey keeps the first message for a repeated deal name, since
                // Dictionary.Add would throw and stop the whole discount run.
                if (deal.nonRedeemableCause != null && !errors.ContainsKey(deal.name))
                {
                    errors.Add(deal.name, deal.nonRedeemableCause.message);
                }
            }
        }

        private static void AddRedeemAssets(Dictionary<string, string> errors, List<string> success, GetBenefitsResponse response)
        {
            PluginLog.StartMethod();
            foreach (var redeemAsset in response.redeemAssets)
            {
                // A non-redeemable asset is keyed by its name when it has one, otherwise by its
                // code, and only the first message per key is kept.
                if (!redeemAsset.redeemable && !string.IsNullOrEmpty(redeemAsset.name))
                {
                    if (!errors.ContainsKey(redeemAsset.name))
                    {
                        errors.Add(redeemAsset.name, redeemAsset.nonRedeemableCause.message);
                    }
                }
                else if (!redeemAsset.redeemable)
                {
                    if (!errors.ContainsKey(redeemAsset.code))
                    {
                        errors.Add(redeemAsset.code, redeemAsset.nonRedeemableCause.message);
                    }
                }
                else
                {
                    // Only the first benefit is reported; its sum is in minor units, so 500 shows
                    // as 5, and an empty benefit list shows no sum.
                    var successMessage = redeemAsset.code + ": redeemed. " + redeemAsset.benefits.FirstOrDefault()?.type + ": " + (redeemAsset.benefits.FirstOrDefault()?.sum / 100m);
                    // Identical success lines are reported once.
                    if (!success.Contains(successMessage))
                    {
                        success.Add(successMessage);
                    }
                }
            }

            PluginLog.FinishMethod();
        }

        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            PluginLog.StartMethod();
            if (Settings.Default.round_sum)
            {
                // Rounds to the nearest 0.05: 12.37 gives 247.4, then 247, then 12.35; 12.375
                // gives 247.5, rounds away from zero to 248, then 12.40.
                sum = Math.Round(sum * 20, MidpointRounding.AwayFromZero) / 20;
                min = Math.Round(min * 20, MidpointRounding.AwayFromZero) / 20;
                max = Math.Round(max * 20, MidpointRounding.AwayFromZero) / 20;
            }

            PluginLog.DebugInfo("SetType, sum: " + sum);
            // The order is read fresh through PluginContext.Operations, and only the first payment
            // of the same type is matched.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            var paymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (paymentItem != null)
            {
                // A zero sum removes an existing item, while a zero sum with no existing item
                // submits nothing.
                if (sum == 0m)
                {
                    PluginLog.DebugInfo("Delete type " + paymentItem.Type.Name);
                    session.DeletePaymentItem(paymentItem, order);
                }
                else
                {
                    PluginLog.DebugInfo("Change type " + paymentItem.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, paymentItem, order);
                }

                operations.SubmitChanges(session, operations.AuthenticateByPin(_authenticatePin));
            }
            else if (sum != 0m)
            {
                PluginLog.DebugInfo("add type " + type.Name);
                var stub = session.AddPaymentItem(sum, null, type, order);
                // The stub is resized right after adding so that its min and max bounds are set as
                // well as its sum.
                session.ChangePaymentItemSum(sum, min, max, stub, order);
                operations.SubmitChanges(session, operations.AuthenticateByPin(_authenticatePin));
            }

            PluginLog.FinishMethod();
        }

        /// <summary>
        /// Applies the total as a flexible discount of the configured named type. It then spreads
        /// per-line amounts from the benefits over order lines; without that type nothing is
        /// applied.
        /// </summary>
        private static void SetOfficeDiscount(IOrder order, IOperationService operations, decimal discount, GetBenefitsResponse benefitsResponse)
        {
            var discountType = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(x => x.Name == Settings.Default.NameOfficeDiscount);
            if (discountType == null)
            {
                PluginLog.DebugWarn("discountType is null");
                return;
            }

            var existingDiscount = order.Discounts.FirstOrDefault(x => x.DiscountType.Name == Settings.Default.NameOfficeDiscount);
            if (existingDiscount != null)
            {
                PluginLog.DebugInfo("Removing existing discount before update");
                // Any earlier discount of that name is removed first, so a rerun does not stack a
                // second one.
                operations.DeleteDiscount(existingDiscount, order, PluginContext.Operations.GetDefaultCredentials());
                // The order is re-fetched so the add works on the order as it stands after the
                // deletion.
                order = operations.GetOrderById(order.Id);
            }

            operations.AddFlexibleSumDiscount(discount, discountType, order, PluginContext.Operations.GetDefaultCredentials());

            var discounts = new List<(Guid, decimal)>();
            // Without entered codes the response may hold deals but no redeem assets.
            foreach (var redeemAsset in benefitsResponse.redeemAssets ?? new List<RedeemAsset>())
            {
                foreach (var benefit in redeemAsset.benefits)
                {
                    // Each line id must parse as a Guid or the whole run stops in Invoke's catch;
                    // a line discount of -300 becomes 3.00.
                    var res = benefit.extendedData.Select(d => (Guid.Parse(d.item.LineId), Math.Abs(d.discount / 100m)));
                    discounts.AddRange(res);
                }
            }

            // Re-fetched again so the selective change sees the flexible discount just added.
            order = operations.GetOrderById(order.Id);
            operations.ChangeSelectiveDiscount(
                discounts: discounts,
                order: order,
                discountType: discountType,
                credentials: PluginContext.Operations.GetDefaultCredentials());
        }

        /// <summary>
        /// Orders with stored clients use the Discount payment type, others the anonymous one. If
        /// the matching subscribed type is null, no payment item is set. Passing the sum as min and
        /// max fixes the amount.
        /// </summary>
        private static void SetPaymentDiscount(
            IOrder order,
            IOperationService operations,
            GarvoliaData data,
            decimal discount)
        {
            if ((data.clients?.Count ?? 0) > 0)
            {
                PluginLog.DebugInfo("data.clients?.Count > 0");
                if (Subscription.Discount != null)
                {
                    SetType(Subscription.Discount, order.Id, discount, discount, discount, operations);
                }
            }
            else if (Subscription.DiscountAnonymous != null)
            {
                SetType(Subscription.DiscountAnonymous, order.Id, discount, discount, discount, operations);
            }
        }
    }
}
