/*
 * Reply to a product post; it only has the DefaultResponse<string> fields.
 */
namespace Resto.Front.Api.VelreNex
{
    public class ApiProductPostResponse : DefaultResponse<string>
    {
    }
}
