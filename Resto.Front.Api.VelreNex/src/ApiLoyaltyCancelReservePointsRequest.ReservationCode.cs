/*
 * Adds the reservation code to the cancel-reservation request; it is serialized under the JSON
 * name ReservationCode.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public partial class ApiLoyaltyCancelReservePointsRequest : ARequest
    {
        [JsonProperty("ReservationCode")]
        public long ReservationCode { get; set; }
    }
}
