/*
 * Turns one service order line into a single Item for the loyalty request. The gross amount comes
 * from the price alone, while ItemCalculator supplies the net and tax amounts from the applied
 * discounts and the VAT setting. The loyalty benefit discount for the line id is then subtracted
 * from net, and the department fields come from settings.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    /// <summary>
    /// A service becomes exactly one line with quantity fixed at 1, whatever amount it has.
    /// </summary>
    internal sealed class ServicePositionLineFactory : IOrderRootItemFactory
    {
        private readonly ISettingsService _settings;
        
        public ServicePositionLineFactory(ISettingsService settings)
        {
            _settings = settings;
        }
        
        public IEnumerable<Item> Create(
            IOrderRootItem item, 
            GetBenefitsResponse response, 
            IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            // A root item that is not a service throws InvalidCastException here, and only once
            // the result is enumerated.
            var serviceItem = (IOrderServiceItem)item;
            
            var lineId = serviceItem.Id.ToString();
            // Gross is the price alone. Example: price 5.00 gives 500.
            var grossAmount = ItemCalculator.GrossAmount(serviceItem.Price, 1);
            
            // Passing quantity 1 makes net the price minus this line's discounts; for example,
            // 5.00 with a 1.50 discount gives 350.
            var (netAmount, taxAmount) = ItemCalculator.NetAmounts(
                serviceItem.Id, serviceItem.Price, 1, serviceItem.ResultSum, serviceItem.TaxPercent, 
                appliedDiscounts, _settings.VatIncluded);
            
            // This is zero when the benefits response is null.
            var garvoliaDiscount = ItemCalculator.GarvoliaDiscount(lineId, response);
            
            yield return new Item(lineId, 
                serviceItem.Service.FastCode, 
                serviceItem.ServiceCustomName,
                1, 
                grossAmount, 
                netAmount - garvoliaDiscount, 
                taxAmount,
                _settings.DepartmentCode,
                _settings.DepartmentName);
        }
    }
}
