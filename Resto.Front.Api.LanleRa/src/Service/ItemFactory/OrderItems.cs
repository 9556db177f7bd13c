/*
 * Builds the flat list of loyalty-model lines for a whole order. Each non-deleted root item goes
 * to the factory for its kind, and the results are joined in item order.
 */
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.ItemFactory
{
    internal class OrderItems
    {
        /// <summary>
        /// Формирует список Позиций заказа, просчитывая все входящие допродажи и прикрепляя к каждой позиции список примененных на нее скидок
        /// </summary>
        /// <returns>Позиции заказа</returns>
        public static IEnumerable<Resto.Front.Api.LanleRa.Model.Item> GetOrderItems(IOrder order, GetBenefitsResponse response)
        {
			var items = new List<Resto.Front.Api.LanleRa.Model.Item>();
			foreach (var orderRootItem in order.Items.Where(item => !item.Deleted))
			{
				// The order of the cases matters: compound is tested before product, so an item
				// that matches several interfaces takes the first matching arm. Any other kind
				// throws NotSupportedException, which stops the whole list.
				IEnumerable<Resto.Front.Api.LanleRa.Model.Item> list = orderRootItem switch
				{
					IOrderCompoundItem compoundItem => CompoundPositionLine.FromOrderCompoundItem(compoundItem, response, order.AppliedDiscounts),
					IOrderServiceItem orderService => ServicePositionLine.FromOrderRootItem(orderService, response, order.AppliedDiscounts),
					IOrderProductItem productItem => OrderProductItem.FromOrderRootItem(productItem, response, order.AppliedDiscounts),
					_ => throw new NotSupportedException(orderRootItem.GetType().Name + " not supported.")
				};
				// AddRange enumerates each lazy factory sequence here, so each line is built once.
				items.AddRange(list);
			}
			return items;
        }
    }
}
