/*
 * Turns one product line into an outgoing item followed by one item per non-deleted modifier.
 * Amounts come from ItemCalculator, the line's benefit discount is taken off net, and the modifier
 * factory gets the same response and discounts. The method is an iterator, so nothing runs until
 * it is enumerated.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    internal sealed class OrderProductItemFactory : IOrderRootItemFactory
    {
        private readonly ISettingsService _settings;
        private readonly IModifierItemFactory _modifierFactory;
        
        public OrderProductItemFactory(ISettingsService settings, IModifierItemFactory modifierFactory)
        {
            _settings = settings;
            _modifierFactory = modifierFactory;
        }
        
        public IEnumerable<Item> Create(
            IOrderRootItem item, 
            GetBenefitsResponse response, 
            IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            // Both dispatchers send only IOrderProductItem lines here; any other line would throw
            // InvalidCastException at this cast.
            var productItem = (IOrderProductItem)item;
            
            var lineId = productItem.Id.ToString();
            // Quantity is sent as a whole number, so weighed amounts such as 0.35 kg are sent as 0;
            // the gross and net amounts take the whole amount.
            var quantity = (int)productItem.Amount;
            // Example: price 12.00 and amount 0.35 give 4.2 × 100 = 420.
            var grossAmount = ItemCalculator.GrossAmount(productItem.Price, productItem.Amount);
            
            // Applied discounts are matched on the Guid id, benefits on its string form lineId.
            var (netAmount, taxAmount) = ItemCalculator.NetAmounts(
                productItem.Id, productItem.Price, productItem.Amount, productItem.ResultSum, productItem.TaxPercent, 
                appliedDiscounts, _settings.VatIncluded);
            
            // The result is zero or positive; subtracting it below lowers the net amount.
            var garvoliaDiscount = ItemCalculator.GarvoliaDiscount(lineId, response);
            
            // product
            
            yield return new Item(lineId,
                productItem.Product.Number,
                productItem.Product.Name,
                quantity,
                grossAmount,
                netAmount - garvoliaDiscount,
                taxAmount,
                _settings.DepartmentCode,
                _settings.DepartmentName);
            
            // modifier
            
            foreach (var modifierLine in _modifierFactory.Create(productItem.AssignedModifiers, response, appliedDiscounts))
            {
                // Modifier items come right after their product's item.
                yield return modifierLine;
            }
        }
    }
}
