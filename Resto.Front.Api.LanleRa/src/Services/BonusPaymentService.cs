/*
 * Sends a bonus payment request built from the member's phone number and the order's purchase
 * data. The blocking Payment call runs on a thread-pool task so that the caller can await it.
 */
using System.Threading.Tasks;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services
{
    class BonusPaymentService : IBonusPaymentService
    {
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;

        public BonusPaymentService(IGarvoliaService garvolia, IPurchaseBuilder purchaseBuilder)
        {
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
        }

        public Task<PaymentResponse> PayAsync(Membership info, IOrder order, decimal amount, string verificationCode = null)
        {
            // The amount is converted to hundredths and the int cast truncates the rest, so 12.345
            // becomes 1234.
            var request = new PaymentRequest
            {
                amount = (int)(amount * 100),
                customer = new Customer { phoneNumber = info.phoneNumber },
                purchase = _purchaseBuilder.GetPurchase(order, null),
                verificationCode = verificationCode
            };

            return Task.Run(() => _garvolia.Payment(request));
        }
    }
}
