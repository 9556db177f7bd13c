/*
 * Reads a points reservation reply; the code is null when the reply has none.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiLoyaltyReservePointsByAmountResponse : DefaultResponse<string>
    {
        [JsonProperty("PointsReservationCode")]
        public long? PointsReservationCode { get; set; }
    }
}
