/*
 * Response to cancelling a points reservation; adds nothing to DefaultResponse<string>.
 */
namespace Resto.Front.Api.VelreNex
{
    public class ApiLoyaltyCancelReservePointsResponse : DefaultResponse<string>
    {
    }
}
