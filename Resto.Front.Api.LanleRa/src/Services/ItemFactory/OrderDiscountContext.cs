/*
 * Splits an order's applied discounts into those whose discount type name equals a given name
 * ("own") and all others ("foreign"). Own discounts are totalled overall and per order item id, so
 * a caller can read one line's own discount while passing only the foreign ones on.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    internal sealed class OrderDiscountContext
    {
        private readonly IReadOnlyDictionary<Guid, decimal> _ownDiscountByItemId;

        private OrderDiscountContext(IReadOnlyList<IAppliedDiscountItem> foreignDiscounts,
            IReadOnlyDictionary<Guid, decimal> ownDiscountByItemId,
            decimal ownDiscountSum)
        {
            ForeignDiscounts = foreignDiscounts;
            _ownDiscountByItemId = ownDiscountByItemId;
            OwnDiscountSum = ownDiscountSum;
        }

        public IReadOnlyList<IAppliedDiscountItem> ForeignDiscounts { get; }
        public decimal OwnDiscountSum { get; }

        public static OrderDiscountContext Create(IOrder order, string? ownDiscountName)
        {
            // With no name, every discount is foreign, the own totals are zero and the order's own
            // list is passed through.
            if (string.IsNullOrEmpty(ownDiscountName))
                return new OrderDiscountContext(order.AppliedDiscounts, new Dictionary<Guid, decimal>(),
                    decimal.Zero);

            var foreignDiscounts = new List<IAppliedDiscountItem>();
            var ownDiscountByItemId = new Dictionary<Guid, decimal>();
            var ownDiscountSum = decimal.Zero;

            foreach (var discount in order.AppliedDiscounts)
            {
                // A discount with no Discount or DiscountType has a null name, which never equals
                // the non-empty name, so it counts as foreign.
                if (discount.Discount?.DiscountType?.Name != ownDiscountName)
                {
                    foreignDiscounts.Add(discount);
                    continue;
                }

                ownDiscountSum += discount.DiscountSum;
                foreach (var itemDiscount in discount.DiscountSumByOrderItemId)
                {
                    // Own discounts on the same item add up; for example, 1.00 and 0.50 store
                    // 1.50.
                    if (ownDiscountByItemId.TryGetValue(itemDiscount.Key, out var existing))
                        ownDiscountByItemId[itemDiscount.Key] = existing + itemDiscount.Value;
                    else
                        ownDiscountByItemId[itemDiscount.Key] = itemDiscount.Value;
                }
            }

            return new OrderDiscountContext(foreignDiscounts, ownDiscountByItemId, ownDiscountSum);
        }

        /// <summary>
        /// Items with no own discount get zero.
        /// </summary>
        public decimal OwnDiscountFor(Guid orderItemId)
        {
            return _ownDiscountByItemId.TryGetValue(orderItemId, out var discount) ? discount : decimal.Zero;
        }
    }
}
