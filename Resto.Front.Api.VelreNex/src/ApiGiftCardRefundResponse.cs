/*
 * Gift card refund response carrying the card's remaining balance as a decimal.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiGiftCardRefundResponse : DefaultResponse<string>
    {
        /// <summary>
        /// Remaining balance ApiGiftCardRefundRequest
        /// </summary>
        [JsonProperty("RemainingBalance")]
        public decimal RemainingBalance { get; set; }
    }
}
