using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services.ItemFactory
{
    internal sealed class ServicePositionLineFactory : IOrderRootItemFactory
    {
        private readonly ISettingsService _settings;

        public ServicePositionLineFactory(ISettingsService settings)
        {
            _settings = settings;
        }

        public IEnumerable<Item> Create(IOrderRootItem item, GetBenefitsResponse? response,
            OrderDiscountContext discounts)
        {
            // Only service lines are routed here, and any other type would throw
            // InvalidCastException.
            var s = (IOrderServiceItem) item;
            var lineId = s.Id.ToString();
            // A service always counts as quantity 1, so its gross amount is its price in minor
            // units.
            var grossAmount = ItemCalculator.GrossAmount(s.Price, 1);
            var (amount, nds) = ItemCalculator.NetAmounts(s.Id, s.Price, 1, s.ResultSum, s.TaxPercent, discounts,
                _settings.VatIncluded);

            // The code comes from the service's fast code and the name from its custom name, not
            // from a product.
            yield return new Item(
                id: lineId,
                code: s.Service.FastCode,
                name: s.ServiceCustomName,
                quantity: 1,
                gross_amount: grossAmount,
                amount: amount - ItemCalculator.GarvoliaDiscount(lineId, response),
                nds: nds,
                department_code: _settings.DepartmentCode,
                department_name: _settings.DepartmentName);
        }
    }
}
