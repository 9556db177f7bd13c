using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// POST for a sales transaction. Failed ones are rebuilt from the queue as JSON, so their
    /// fields must round-trip through JSON.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ApiTransactionPostRequest : ARequest
    {
        public ApiTransactionPostRequest()
        {
            Method = Method.POST;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiTransactionPost;
        }
    }
}
