/*
 * Plain enum of five states, with Close first at zero.
 */
namespace Resto.Front.Api.LanleRa
{
	public enum StateType
	{
		Close,
		ClientFound,
		Error,
		Payment,
		Redeem
	}
}
