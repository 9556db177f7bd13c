/*
 * Builds the POST request that cancels a points reservation identified by its reservation code.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLoyaltyCancelReservePointsRequest : ARequest
    {
        [JsonProperty("PointsReservationCode")]
        public long PointsReservationCode { get; set; }

        public ApiLoyaltyCancelReservePointsRequest()
            : base()
        {
            Method = RestSharp.Method.POST;
            EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyCancelReservePoints;
        }

        /// <summary>
        /// Chains to the parameterless constructor for method and command, then stores the same
        /// code in both PointsReservationCode and ReservationCode.
        /// </summary>
        public ApiLoyaltyCancelReservePointsRequest(long pointsReservedCode)
            : this()
        {
            PointsReservationCode = pointsReservedCode;
            ReservationCode = pointsReservedCode;
        }
    }
}
