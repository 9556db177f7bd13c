/*
 * Gift card withdrawal response carrying the balance left on the card after the withdrawal.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiGiftCardWithdrawResponse : DefaultResponse<string>
    {
        /// <summary>
        /// Remaining balance ApiGiftCardWithdrawRequest
        /// </summary>
        [JsonProperty("RemainingBalance")]
        public decimal RemainingBalance { get; set; }
    }
}
