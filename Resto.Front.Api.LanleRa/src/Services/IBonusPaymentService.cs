/*
 * Pays an order amount from a membership's bonuses. The verification code is optional, and the
 * result may be null.
 */
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;
using System.Threading.Tasks;

namespace Resto.Front.Api.LanleRa.Services
{
	interface IBonusPaymentService
	{
		Task<PaymentResponse?> PayAsync(Membership info, IOrder order, decimal amount, string? verificationCode = null);
	}
}
