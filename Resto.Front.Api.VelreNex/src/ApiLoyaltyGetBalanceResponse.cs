/*
 * Point and cash balances of a loyalty customer; unlike the other responses it has no base type.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiLoyaltyGetBalanceResponse
    {
        [JsonProperty("PointBalance")]
        public decimal PointBalance { get; set; }
        [JsonProperty("CashBalance")]
        public decimal CashBalance { get; set; }
    }
}
