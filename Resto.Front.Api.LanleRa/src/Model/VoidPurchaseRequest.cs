/*
 * Internal void call body carrying only the purchase, under the JSON key purchase.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.LanleRa.Model
{
    internal class VoidPurchaseRequest 
    {
        [JsonProperty("purchase")]
        public Purchase Purchase { get; set; }
    }
}
