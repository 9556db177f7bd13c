/*
 * Reply to a product-group post; it only has the DefaultResponse<string> fields.
 */
namespace Resto.Front.Api.VelreNex
{
    public class ApiProductPostProductGroupResponse : DefaultResponse<string>
    {
    }
}
