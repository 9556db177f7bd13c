using System;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    /// <summary>
    /// Shared money calculations for all line factories.
    /// Amounts are returned in minor currency units (value * 100).
    /// </summary>
    internal static class ItemCalculator
    {
        /// <summary>
        /// Both the cast of the total and the caller's cast of quantity truncate toward zero. For
        /// example, price 1.005 with quantity 1 gives 100.5 and returns 100.
        /// </summary>
        internal static int GrossAmount(decimal price, int quantity)
        {
            return (int)(price * quantity * 100m);
        }

        internal static (int amount, int? nds) NetAmounts(System.Guid lineId, decimal price,
            decimal resultSum, decimal? taxPercent, OrderDiscountContext discounts, bool vatIncluded)
        {
            // With VAT included no tax is reported (nds is null). The amount is the line result
            // sum plus this line's own discount, with foreign discounts left in.
            if (vatIncluded)
            {
                // Own discount is added back to the line result sum.
                return ((int)((resultSum + discounts.OwnDiscountFor(lineId)) * 100m), null);
            }

            // Only foreign discounts reduce the amount here. All entries for this line id are
            // summed across every foreign discount.
            var foreignDiscount = 0m;
            foreach (var d in discounts.ForeignDiscounts)
                foreignDiscount += d.DiscountSumByOrderItemId
                    .Where(x => x.Key == lineId)
                    .Sum(x => x.Value);

            var amount = (int)((price - foreignDiscount) * 100m);
            var nds = TaxAmount(price, taxPercent, foreignDiscount);
            return (amount, nds);
        }

        internal static int GarvoliaDiscount(string lineId, GetBenefitsResponse? response)
        {
            if (response == null)
                return 0;

            // Benefits from deals and from redeemed assets are summed for this line and the total
            // is negated. A null response, or null deals or assets, adds 0.
            var benefitsDiscount = 0 - (response.deals?.Sum(deal => BenefitsDiscount(lineId, deal.benefits)) ?? 0)
                                   - (response.redeemAssets?.Sum(asset => BenefitsDiscount(lineId, asset.benefits)) ?? 0);
            return benefitsDiscount;
        }

        private static int BenefitsDiscount(string lineId, System.Collections.Generic.IEnumerable<Benefit>? benefits)
        {
            if (benefits == null)
                return 0;
            return benefits.Sum(b => b.ItemDiscount(lineId));
        }

        /// <summary>
        /// A null tax percent counts as 0. For example, price 10.00, discount 1.00 and 20% give 9 *
        /// 0.2 * 100 = 180 minor units. Halves round away from zero.
        /// </summary>
        private static int TaxAmount(decimal price, decimal? taxPercent, decimal discountAmount)
        {
            var taxable = price - discountAmount;
            var rate = taxPercent.GetValueOrDefault() / 100m;
            return (int)Math.Round(taxable * rate * 100m, MidpointRounding.AwayFromZero);
        }
    }
}
