/*
 * Reply to a transaction post; it only has the DefaultResponse<string> fields.
 */
namespace Resto.Front.Api.VelreNex
{
    public class ApiTransactionPostResponse : DefaultResponse<string>
    {
    }
}
