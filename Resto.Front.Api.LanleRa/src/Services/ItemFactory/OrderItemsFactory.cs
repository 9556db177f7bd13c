/*
 * Sends each non-deleted root line of the order to the compound, service or product factory by
 * runtime type and gathers their items, in order, into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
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
        
        public IEnumerable<Item> GetOrderItems(IOrder order, GetBenefitsResponse response)
        {
            var items = new List<Item>();
            
            foreach (var item in order.Items.Where(i => !i.Deleted))
            {
                // The first matching arm wins; an unsupported type throws and ends the whole call.
                IOrderRootItemFactory factory = item switch
                {
                    IOrderCompoundItem => _compoundFactory,
                    IOrderServiceItem => _serviceFactory,
                    IOrderProductItem => _productFactory,
                    _ => throw new NotSupportedException($"{item.GetType().Name} not supported.")
                };
                
                // Every factory receives the order's full, unfiltered applied-discount list and
                // the same benefits response.
                items.AddRange(factory.Create(item, response, order.AppliedDiscounts));
            }
            
            // The list is already filled, so enumerating it later does not rerun the factories.
            return items;
        }
    }
}
