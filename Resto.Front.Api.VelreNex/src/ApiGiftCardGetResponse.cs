/*
 * Gift card balance response; the JSON key Balance is bound to the CashBalance property.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiGiftCardGetResponse : DefaultResponse<string>
    {
        /// <summary>
        /// ApiGiftCardGetRequest
        /// </summary>
        [JsonProperty("Balance")]
        public decimal CashBalance { get; set; }
    }
}
