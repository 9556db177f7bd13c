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

        public IEnumerable<Item> Create(IOrderRootItem item,
            GetBenefitsResponse? response,
            OrderDiscountContext discounts)
        {
            // The dispatcher only sends product lines here, and any other type would throw
            // InvalidCastException.
            var productItem = (IOrderProductItem) item;
            var lineId = productItem.Id.ToString();
            // A fractional amount is truncated for the quantity only; the gross and net amounts
            // take the whole amount.
            var quantity = (int) productItem.Amount;
            var grossAmount = ItemCalculator.GrossAmount(productItem.Price, productItem.Amount);
            var (amount, nds) = ItemCalculator.NetAmounts(productItem.Id, productItem.Price, productItem.Amount, productItem.ResultSum,
                productItem.TaxPercent, discounts, _settings.VatIncluded);

            // The product line is always yielded before its modifiers, so in the output each
            // parent comes just before its modifier lines.
            yield return new Item(
                id: lineId,
                code: productItem.Product.Number,
                name: productItem.Product.Name,
                quantity: quantity,
                gross_amount: grossAmount,
                amount: amount - ItemCalculator.GarvoliaDiscount(lineId, response),
                nds: nds,
                department_code: _settings.DepartmentCode,
                department_name: _settings.DepartmentName);
            // The assigned modifiers are priced with the same response and discount context as
            // their parent line.
            foreach (var modifier in _modifierFactory.Create(productItem.AssignedModifiers, response, discounts))
                yield return modifier;
        }
    }
}
