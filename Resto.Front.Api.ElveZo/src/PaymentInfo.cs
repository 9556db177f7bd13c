/*
 * Carries one payment record: a card number, a kind code and an amount.
 */
namespace Resto.Front.Api.ElveZo
{
    public class PaymentInfo
    {
        public string card_number { get; set; }

        // "0" - оплата картой, "1" - скидка
        public string type { get; set; }

        public decimal sum { get; set; }
    }
}
