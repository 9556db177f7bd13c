/*
 * Discount amounts by kind, each a decimal defaulting to zero.
 */
namespace Resto.Front.Api.GarvaVex
{
    public class calculationResultDiscounts
    {
        public decimal auto { get; set; }
        public decimal manual { get; set; }
        public decimal promocode { get; set; }
        public decimal offer { get; set; }
        public decimal rounding { get; set; }
    }
}
