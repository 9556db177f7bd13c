/*
 * Declares order-based operations to find or refresh client data, select or remove a member, and
 * prompt with yes, no or register.
 */
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.LanleRa.Services
{
	interface IGarvoliaOperationsService
	{
		GarvoliaData FindClient(IOrder order);
		Membership FindAndSelectNewMember(IOrder order);
		void SelectMember(IOrder order, string phoneNumber);
		Membership DeleteGuest(IOrder order);
		(bool Yes, bool Register) ShowMessage(string caption, string text, string yes_text, string no_text, string register_text = null);
		GarvoliaData UpdateData(IOrder order);
	}
}
