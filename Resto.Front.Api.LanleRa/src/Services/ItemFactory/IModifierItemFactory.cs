/*
 * Declares turning an order's modifier items into Item models, given a benefits response and
 * applied discount items.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    interface IModifierItemFactory
    {
        IEnumerable<Item> Create(IReadOnlyList<IOrderModifierItem> modifiers, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts);
    }
}
