/*
 * Declares expanding one root order item into Item models, returning a sequence so one root item
 * may yield several.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    interface IOrderRootItemFactory
    {
        IEnumerable<Item> Create(IOrderRootItem item, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts);
    }
}
