/*
 * Check-in entry point that takes the order, the operation service and the view manager as one
 * tuple.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LanleRa.Services
{
	interface ICheckInService
	{
		void Invoke((IOrder order, IOperationService operation, IViewManager) ctx);
	}
}
