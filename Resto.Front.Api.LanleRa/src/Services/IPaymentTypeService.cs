/*
 * Exposes the three payment types: bonus and two discount kinds.
 */
using Resto.Front.Api.Data.Payments;
namespace Resto.Front.Api.LanleRa.Services
{
	interface IPaymentTypeService
	{
		IPaymentType Bonus { get; }
		IPaymentType DiscountAnonymous { get; }
		IPaymentType Discount { get; }
	}
}
