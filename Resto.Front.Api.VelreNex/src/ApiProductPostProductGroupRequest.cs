using Newtonsoft.Json;
using RestSharp;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// POST that uploads product groups to the service.
    /// </summary>
    public partial class ApiProductPostProductGroupRequest : ARequest
    {
    }
}
