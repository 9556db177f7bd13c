/*
 * Turns a list of order modifiers into loyalty-model lines, one for each modifier not marked
 * deleted, kept in list order. The sequence is lazy: nothing is read until a caller enumerates it,
 * and each enumeration builds new line objects.
 */
using Resto.Front.Api.LanleRa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Service.ItemFactory
{
    internal sealed class ModifierPositionLine : Item
    {
        public ModifierPositionLine(Guid lineId, string code, string name, int amount, decimal price, decimal resultSum,
            decimal? taxPercent, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts, GetBenefitsResponse response)
            : base(lineId, code, name, amount, price, resultSum, taxPercent, appliedDiscounts, response)
        {
        }

        internal static IEnumerable<Resto.Front.Api.LanleRa.Model.Item> FromOrderRootItem(IReadOnlyList<IOrderModifierItem> orderModifiers, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            foreach (var modifierItem in orderModifiers.Where(modifierItem => !modifierItem.Deleted))
            {
                // The modifier amount is cast to int, which drops any fraction; for example, 0.5
                // becomes 0.
                yield return new ModifierPositionLine(modifierItem.Id, modifierItem.Product.Number, modifierItem.Product.Name, (int)modifierItem.Amount, modifierItem.Price, modifierItem.ResultSum, modifierItem.TaxPercent, appliedDiscounts, response);
            }
        }
    }
}
