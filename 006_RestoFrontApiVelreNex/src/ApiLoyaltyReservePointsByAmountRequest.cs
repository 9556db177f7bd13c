using System;
using Newtonsoft.Json;
using RestSharp;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Null fields are omitted. OrderLocationID is filled in by the uploader after construction.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ApiLoyaltyReservePointsByAmountRequest : ARequest
    {
        [JsonProperty("OrderID")]
        public Guid OrderId { get; set; }

        [JsonProperty("CtcID")]
        public long CtcId { get; set; }

        [JsonProperty("Amount")]
        public decimal Amount { get; set; }

        [JsonProperty("OrderLocationID")]
        public string LocationId  {get;set;}

        [JsonProperty("OrderDate")]
        public DateTimeOffset Date { get; set; }

        /// <summary>
        /// Sets no method or command. Only the full constructor gives a request that can be sent.
        /// </summary>
        public ApiLoyaltyReservePointsByAmountRequest()
        { }

        public ApiLoyaltyReservePointsByAmountRequest(long ctcId, decimal amount, IOrder order)
          : this()
        {
            Method = Method.POST;
            CtcId = ctcId;
            Amount = amount;
            OrderId = order.Id;
            // The order date is the time the reservation is made, not when the order was opened.
            Date = DateTimeOffset.Now;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyReservePointsByAmount;
        }
    }
}
