/*
 * Walks the order's non-deleted root lines, picks a line factory by each line's runtime type and
 * gathers the returned items into one list. This variant takes a benefits response that may be
 * null and an OrderDiscountContext, and hands both to every factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    /// <summary>
    /// Dispatches root order lines to the matching line factory.
    /// Deleted lines are filtered here so individual factories never have to check Deleted.
    /// </summary>
    internal sealed class OrderItemsFactory : IOrderItemsFactory
    {
        private readonly OrderProductItemFactory _productFactory;
        private readonly CompoundPositionLineFactory _compoundFactory;
        private readonly ServicePositionLineFactory _serviceFactory;

        public OrderItemsFactory(
            OrderProductItemFactory productFactory,
            CompoundPositionLineFactory compoundFactory,
            ServicePositionLineFactory serviceFactory)
        {
            _productFactory = productFactory;
            _compoundFactory = compoundFactory;
            _serviceFactory = serviceFactory;
        }

        public IEnumerable<Item> GetOrderItems(IOrder order,
            GetBenefitsResponse? response,
            OrderDiscountContext discounts)
        {
            var items = new List<Item>();
            foreach (var item in order.Items.Where(i => !i.Deleted))
            {
                // Arms are tried in order, so a line matching more than one interface goes to the
                // first; any other type throws NotSupportedException and no list is returned.
                IOrderRootItemFactory factory = item switch
                {
                    IOrderCompoundItem => _compoundFactory,
                    IOrderServiceItem => _serviceFactory,
                    IOrderProductItem => _productFactory,
                    _ => throw new NotSupportedException(item.GetType().Name + " not supported.")
                };
                // AddRange enumerates the factory's lazy sequence, so the factory's work happens
                // inside this loop.
                items.AddRange(factory.Create(item, response, discounts));
            }

            return items;
        }
    }
}
