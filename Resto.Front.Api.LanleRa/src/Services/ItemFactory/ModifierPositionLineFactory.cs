/*
 * Builds one outgoing item per non-deleted modifier, using ItemCalculator for gross, net and tax
 * and taking the line's benefit discount off net. Items are yielded lazily, so the settings are
 * read only when the caller enumerates the result.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    internal sealed class ModifierPositionLineFactory : IModifierItemFactory
    {
        private readonly ISettingsService _settings;
        
        public ModifierPositionLineFactory(ISettingsService settings)
        {
            _settings = settings;
        }
        
        /// <summary>
        /// Applied discounts are matched on the modifier's Guid, benefits on its string form.
        /// </summary>
        public IEnumerable<Item> Create(
            IReadOnlyList<IOrderModifierItem> modifiers,
            GetBenefitsResponse response, 
            IReadOnlyList<IAppliedDiscountItem> appliedDiscounts)
        {
            // Deleted modifiers produce no item.
            foreach (var modifier in modifiers.Where(m => !m.Deleted))
            {
                var lineId = modifier.Id.ToString();
                // Fractional modifier amounts are truncated for the quantity only; 0.5 is sent as
                // 0, while the gross and net amounts take the whole amount.
                var quantity = (int)modifier.Amount;
                var grossAmount = ItemCalculator.GrossAmount(modifier.Price, modifier.Amount);
                
                // With VatIncluded the net comes from the modifier's ResultSum and taxAmount is
                // null.
                var (netAmount, taxAmount) = ItemCalculator.NetAmounts(
                    modifier.Id, modifier.Price, modifier.Amount, modifier.ResultSum, modifier.TaxPercent, 
                    appliedDiscounts, _settings.VatIncluded);
                
                // A null response gives 0 here.
                var garvoliaDiscount = ItemCalculator.GarvoliaDiscount(lineId, response);
                
                // Net and tax cover the whole line, as gross does; see ItemCalculator.NetAmounts.
                yield return new Item(lineId,
                    modifier.Product.Number,
                    modifier.Product.Name,
                    quantity,
                    grossAmount,
                    netAmount - garvoliaDiscount,
                    taxAmount,
                    _settings.DepartmentCode,
                    _settings.DepartmentName);
            }
        }
    }
}
