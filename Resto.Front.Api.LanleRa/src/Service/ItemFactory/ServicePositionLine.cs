/*
 * Produces one line for a service order item, using the service's fast code as the code and the
 * custom service name as the name.
 */
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.LanleRa.Service.ItemFactory
{
    internal sealed class ServicePositionLine : Item
    {
        public ServicePositionLine(Guid lineId, string code, string name, int amount, decimal price, decimal resultSum,
            decimal? taxPercent, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts, GetBenefitsResponse response)
            : base(lineId, code, name, amount, price, resultSum, taxPercent, appliedDiscounts, response)
        {
        }

        internal static IEnumerable<Resto.Front.Api.LanleRa.Model.Item> FromOrderRootItem(IOrderServiceItem orderService, GetBenefitsResponse response, IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            // The amount is fixed at 1 whatever the item holds, while the price, result sum and
            // tax come from the order item.
            yield return new ServicePositionLine(orderService.Id, orderService.Service.FastCode, orderService.ServiceCustomName, 1, orderService.Price, orderService.ResultSum, orderService.TaxPercent, appliedDiscounts, response);
        }
    }
}
