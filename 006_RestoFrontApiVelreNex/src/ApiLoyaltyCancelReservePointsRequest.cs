using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ApiLoyaltyCancelReservePointsRequest : ARequest
    {
        [JsonProperty("ReservationCode")]
        public long ReservationCode { get; set; }

        /// <summary>
        /// The parameterless constructor sets no method or command, so only the other constructor
        /// gives a request that can be sent.
        /// </summary>
        public ApiLoyaltyCancelReservePointsRequest()
        { }

        public ApiLoyaltyCancelReservePointsRequest(long reservationCode)
        {
            Method = Method.POST;
            ReservationCode = reservationCode;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyCancelReservePoints;
        }
    }
}
