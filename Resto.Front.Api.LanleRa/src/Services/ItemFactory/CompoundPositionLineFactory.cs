/*
 * Turns a compound order item into flat Item lines for a benefits request. Create expands the
 * primary component and, if present, the secondary one through GetItems. Each component gives its
 * own line followed by its modifier lines, and the shared modifiers come once at the end. Settings
 * supply the VAT mode and department fields for every component line.
 */
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    internal sealed class CompoundPositionLineFactory : IOrderRootItemFactory
    {   
        private readonly ISettingsService _settings;
        private readonly IModifierItemFactory _modifierFactory;
        
        public CompoundPositionLineFactory(ISettingsService settings, IModifierItemFactory modifierFactory)
        {
            _settings = settings;
            _modifierFactory = modifierFactory;
        }
        
        public IEnumerable<Item> Create(
            IOrderRootItem item, 
            GetBenefitsResponse response, 
            IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            // The cast throws InvalidCastException for a non-compound root item, so this factory
            // fits only compound items.
            var compoundItem = (IOrderCompoundItem)item;
            var lines = new List<Item>();
            
            // Casting Amount to int drops any fraction, so 2.5 becomes 2, and both components use
            // that same amount.
            lines.AddRange(GetItems(
                compoundItem.PrimaryComponent, (int)compoundItem.Amount, response, appliedDiscounts)
            );

            if (compoundItem.SecondaryComponent is not null)
            {
                lines.AddRange(GetItems(
                    compoundItem.SecondaryComponent, (int)compoundItem.Amount, response, appliedDiscounts)
                );
            }
            
            // A null list makes the comparison false, so null and empty lists both skip this step.
            if (compoundItem.CommonModifiers?.Count > 0)
            {
                lines.AddRange(
                    _modifierFactory.Create(compoundItem.CommonModifiers, response, appliedDiscounts));
            }
            
            return lines;
        }
        
        private IEnumerable<Item> GetItems(
            IOrderCompoundItemComponent component, 
            int amount, 
            GetBenefitsResponse response,
            IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            var lineId = component.Id.ToString();
            var grossAmount = ItemCalculator.GrossAmount(component.Price, amount);
            
            var (netAmount, taxAmount) = ItemCalculator.NetAmounts(
                component.Id, component.Price, amount, component.ResultSum, component.TaxPercent, 
                appliedDiscounts, _settings.VatIncluded);
            
            // The discount is looked up by the same component id string used as the line id. It is
            // subtracted only from the net amount, while gross and tax stay as calculated.
            var garvoliaDiscount = ItemCalculator.GarvoliaDiscount(lineId, response);
            
            var lines = new List<Item>
            {
                new(lineId, 
                    component.Product.Number, 
                    component.Product.Name,
                    amount, 
                    grossAmount, 
                    netAmount - garvoliaDiscount, 
                    taxAmount,
                    _settings.DepartmentCode,
                    _settings.DepartmentName)
            };
            
            // These modifier lines follow directly after their component's line.
            lines.AddRange(_modifierFactory.Create(component.Modifiers, response, appliedDiscounts));

            return lines;
        }
    }
}
