/*
 * Produces the line for a plain product order item, followed by lines for its assigned modifiers
 * that are not deleted.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Service.ItemFactory
{
    internal sealed class OrderProductItem : Resto.Front.Api.LanleRa.Model.Item
    {
        public OrderProductItem(Guid lineId, string code, string name, int amount, decimal price, decimal resultSum,
            decimal? taxPercent, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts, GetBenefitsResponse response)
            : base(lineId, code, name, amount, price, resultSum, taxPercent, appliedDiscounts, response)
        {
        }

        internal static IEnumerable<Resto.Front.Api.LanleRa.Model.Item> FromOrderRootItem(IOrderProductItem productItem, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            // This sequence is lazy, so it is only read after the product line has been yielded,
            // which keeps the product line first.
            var modifiers = ModifierPositionLine.FromOrderRootItem(productItem.AssignedModifiers, response, appliedDiscounts);
            // The amount is cast to int, which drops any fraction.
            yield return new OrderProductItem(productItem.Id, productItem.Product.Number, productItem.Product.Name, (int)productItem.Amount, productItem.Price, productItem.ResultSum, productItem.TaxPercent, appliedDiscounts, response);
            foreach(var i in modifiers)
            {
                yield return i;
            }
        }
    }
}
