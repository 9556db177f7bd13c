/*
 * Each call is synchronous. Cancelling a purchase takes stored order data, voiding takes a
 * purchase, and cancelling a payment takes an earlier submit response. The quick registration code
 * may be null.
 */
using Resto.Front.Api.LanleRa.Enums;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Services
{
	/// <summary>
	/// Интерфейс общения с api сервера.
	/// </summary>
	internal interface IGarvoliaService
	{
		MemberDetailsResponse GetMemberDetails(MemberDetailsRequest request);
		BaseResponse Register(Customer customer, string? quickRegistrationCode);
		PaymentResponse Payment(PaymentRequest request);
		SubmitPurchaseResponse Submit(SubmitPurchaseRequest request);
		GetBenefitsResponse GetBenefits(GetBenefitsRequest request);
		BaseResponse CancelPurchase(GarvoliaData data);
		BaseResponse VoidPurchase(Purchase purchase);
		BaseResponse CancelPayment(SubmitPurchaseResponse request);
	}
}
