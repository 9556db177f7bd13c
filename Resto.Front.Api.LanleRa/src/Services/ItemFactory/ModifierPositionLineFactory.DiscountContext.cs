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

        public IEnumerable<Item> Create(IReadOnlyList<IOrderModifierItem> modifiers,
            GetBenefitsResponse? response,
            OrderDiscountContext discounts)
        {
            // Deleted modifiers are skipped here because the dispatcher only filters root lines.
            foreach (var m in modifiers.Where(m => !m.Deleted))
            {
                var lineId = m.Id.ToString();
                // Fractional amounts are truncated for the quantity only, so 1.5 is sent as 1.
                var quantity = (int)m.Amount;
                var grossAmount = ItemCalculator.GrossAmount(m.Price, m.Amount);
                var (amount, nds) = ItemCalculator.NetAmounts(m.Id, m.Price, m.Amount, m.ResultSum, m.TaxPercent, discounts,
                    _settings.VatIncluded);

                // This is lazy, so nothing is computed until the caller enumerates the result.
                // Every modifier uses the same settings, benefits response and discount context as
                // its parent line.
                yield return new Item(
                    id: lineId,
                    code: m.Product.Number,
                    name: m.Product.Name,
                    quantity: quantity,
                    gross_amount: grossAmount,
                    amount: amount - ItemCalculator.GarvoliaDiscount(lineId, response),
                    nds: nds,
                    department_code: _settings.DepartmentCode,
                    department_name: _settings.DepartmentName);
            }
        }
    }
}
