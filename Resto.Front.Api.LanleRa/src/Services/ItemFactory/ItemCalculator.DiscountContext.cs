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
    internal static partial class ItemCalculator
    {
        internal static (int amount, int? nds) NetAmounts(System.Guid lineId, decimal price, decimal quantity,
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

            var amount = (int)((price * quantity - foreignDiscount) * 100m);
            var nds = TaxAmount(price * quantity, taxPercent, foreignDiscount);
            return (amount, nds);
        }
    }
}
