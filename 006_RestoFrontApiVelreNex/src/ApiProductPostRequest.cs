using Newtonsoft.Json;
using RestSharp;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// POST that uploads product data to the service.
    /// </summary>
    public class ApiProductPostRequest : ARequest
    {
        public ApiProductPostRequest()
        {
            Method = Method.POST;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiProductPostProduct;
        }
    }
}
