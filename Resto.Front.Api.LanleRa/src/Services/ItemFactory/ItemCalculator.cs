/*
 * Turns an order line's price, quantity, result sum, tax rate and discounts into whole minor-unit
 * amounts (value × 100) for an outgoing item. Gross and net are cast to int, which truncates
 * toward zero, while tax is rounded half away from zero. NetAmounts chooses between the line's
 * result sum and a price-based figure by the VAT-included flag, and GarvoliaDiscount totals one
 * line's benefit discounts from a benefits response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    internal static partial class ItemCalculator
    {
        /// <summary>
        /// Example: price 1.99 and quantity 1.5 give 2.985 × 100 = 298.5, truncated to 298.
        /// </summary>
        internal static int GrossAmount(decimal price, decimal quantity)
        {
            return (int)((price * quantity) * 100);
        }

        internal static (int netAmount, int? taxAmount) NetAmounts(
            Guid lineId, 
            decimal price, 
            decimal quantity,
            decimal resultSum, 
            decimal? taxPercent,
            IReadOnlyList<IAppliedDiscountItem> appliedDiscounts, 
            bool vatIncluded)
        {
            // With VAT included the line's result sum is used as is, the applied discounts are not
            // read and no separate tax is reported.
            if (vatIncluded)
            {
                return ((int)(resultSum * 100), null);
            }

            var discountAmount = 0m;
            
            // A null discount list counts as no discounts.
            foreach (var discount in appliedDiscounts ?? Array.Empty<IAppliedDiscountItem>())
            {
                // discount.DiscountSumByOrderItemId is actually dictionary
                // .Where() and .Select() get values only for specified lineId
                discountAmount += discount.DiscountSumByOrderItemId
                    .Where(x => x.Key == lineId)
                    .Sum(x => x.Value);
            }
            
            // Net is the price times the quantity minus this line's discounts, like gross.
            // Example: (2 × 10.00 − 1.50) × 100 = 1850.
            return (
                (int)((price * quantity - discountAmount) * 100), 
                TaxAmount(price * quantity, taxPercent, discountAmount)
            );
        }
        
        internal static int GarvoliaDiscount(string? lineId, GetBenefitsResponse? response)
        {
            if (response == null)
            {
                return 0;
            }
            
            var discount = 0;
            
            // Benefits add up to the line's discount, zero or positive; callers subtract it.
            discount += response.deals?.Sum(
                deal => BenefitsDiscount(lineId, deal.benefits)) ?? 0;
            
            // Redeemed assets' benefits add on the same way as deals; a null list adds 0.
            discount += response.redeemAssets?.Sum(
                asset => BenefitsDiscount(lineId, asset.benefits)) ?? 0;

            return discount;
        }

        private static int BenefitsDiscount(string? lineId, IEnumerable<Benefit>? benefits)
        {
            return benefits?.Sum(b => b.ItemDiscount(lineId)) ?? 0;   
        }
        
        /// <summary>
        /// Here price is the line total (price × quantity) passed by NetAmounts, so tax is taken on
        /// the discounted total, and a null rate gives 0. Example: (20.00 − 1.50) × 10% × 100 =
        /// 185.
        /// </summary>
        private static int TaxAmount(decimal price, decimal? taxPercent, decimal discountAmount)
        {
            var discountedPrice = price - discountAmount;
            var taxFactor = (taxPercent ?? 0) / 100m;
            
            var taxAmount = discountedPrice * taxFactor * 100m;
            
            return (int)Math.Round(taxAmount, MidpointRounding.AwayFromZero);
        }
    }
}
