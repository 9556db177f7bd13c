using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// POST for a sales transaction. Failed ones are rebuilt from the queue as JSON, so their
    /// fields must round-trip through JSON.
    /// </summary>
    public partial class ApiTransactionPostRequest : ARequest
    {
    }
}
