using RestSharp;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// GET for the product groups the service already holds.
    /// </summary>
    public class ApiProductGetProductGroupsRequest : ARequest
    {
        public ApiProductGetProductGroupsRequest()
        {
            Method = Method.GET;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiProductGetProductGroups;
        }
    }
}
