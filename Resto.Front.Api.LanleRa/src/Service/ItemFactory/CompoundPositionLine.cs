/*
 * Flattens a compound order item into loyalty-model lines. It emits a line for the primary
 * component, then a line for the secondary component if there is one, each followed by its
 * modifier lines, and finally the common modifiers. Every line gets the same benefits response and
 * the order's applied discounts, which are passed through to the base Item constructor.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Service.ItemFactory
{
    internal sealed class CompoundPositionLine : Resto.Front.Api.LanleRa.Model.Item
    {
        public CompoundPositionLine(Guid lineId, string code, string name, int amount, decimal price, decimal resultSum,
            decimal? taxPercent, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts, GetBenefitsResponse response)
            : base(lineId, code, name, amount, price, resultSum, taxPercent, appliedDiscounts, response)
        {
        }

        internal static IEnumerable<Resto.Front.Api.LanleRa.Model.Item> FromOrderCompoundItem(
            IOrderCompoundItem compoundItem, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            List<Resto.Front.Api.LanleRa.Model.Item> items = new List<Resto.Front.Api.LanleRa.Model.Item>();
            // The compound item's amount is cast to int, which drops any fraction, and is used for
            // both components; for example, an amount of 2.7 gives 2.
            items.AddRange(GetItems(compoundItem.PrimaryComponent, (int)compoundItem.Amount, response, appliedDiscounts));
            if (compoundItem.SecondaryComponent != null)
            {
                items.AddRange(GetItems(compoundItem.SecondaryComponent, (int)compoundItem.Amount, response, appliedDiscounts));
            }
            // The null-conditional makes a null CommonModifiers list compare as false, so it is
            // skipped instead of throwing.
            if (compoundItem.CommonModifiers?.Count > 0)
            {
                items.AddRange(ModifierPositionLine.FromOrderRootItem(compoundItem.CommonModifiers, response, appliedDiscounts));
            }
            return items;
        }

        private static IEnumerable<Resto.Front.Api.LanleRa.Model.Item> GetItems(IOrderCompoundItemComponent component, int amount, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
			// The component line takes the compound item's amount, but its price, result sum and
			// tax come from the component itself.
			List<Resto.Front.Api.LanleRa.Model.Item> tmp = new List<Model.Item>() { new CompoundPositionLine(component.Id, component.Product.Number, component.Product.Name, amount, component.Price, component.ResultSum, component.TaxPercent, appliedDiscounts, response) };
            // FromOrderRootItem drops deleted modifiers, and AddRange enumerates its lazy sequence
            // right away.
            var list = ModifierPositionLine.FromOrderRootItem(component.Modifiers, response, appliedDiscounts);
            tmp.AddRange(list);
            return tmp;
        }
    }
}
