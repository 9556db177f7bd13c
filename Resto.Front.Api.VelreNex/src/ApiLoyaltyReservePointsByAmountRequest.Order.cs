using System;
using Newtonsoft.Json;
using RestSharp;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Null fields are omitted. LocationID is filled in by the uploader after construction.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public partial class ApiLoyaltyReservePointsByAmountRequest : ARequest
    {
        [JsonProperty("OrderID")]
        public Guid OrderId { get; set; }

        [JsonProperty("CtcID")]
        public long CtcId { get; set; }

        [JsonProperty("OrderDate")]
        public DateTimeOffset Date { get; set; }
    }
}
