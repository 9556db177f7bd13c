using RestSharp;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// GET for the product groups the service already holds.
    /// </summary>
    public partial class ApiProductGetProductGroupsRequest : ARequest
    {
    }
}
