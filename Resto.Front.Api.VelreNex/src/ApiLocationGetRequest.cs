/*
 * Parameterless GET for the location list that TallavanUploader.GetLocationId searches by name.
 */
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLocationGetRequest : ARequest
    {
        public ApiLocationGetRequest()
        {
            Method = Method.GET;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiLocationGet;
        }
    }
}
