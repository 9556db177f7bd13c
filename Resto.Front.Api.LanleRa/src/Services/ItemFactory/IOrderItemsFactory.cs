/*
 * Declares producing the Item models for a whole order from a benefits response.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    interface IOrderItemsFactory
    {
        IEnumerable<Item> GetOrderItems(IOrder order, GetBenefitsResponse response);
    }
}
