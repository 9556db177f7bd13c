/*
 * Builds the POST body that reserves loyalty points worth an amount for an order; the default
 * constructor sets method and command, and the three-argument one fills amount, customer, order ID
 * and a table description.
 */
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiLoyaltyReservePointsByAmountRequest : ARequest
    {
        [JsonProperty("Amount")]
        public decimal Amount { get; set; }
        [JsonProperty("Description")]
        public string Description { get; set; }
        [JsonProperty("CustomerID")]
        public long CustomerId { get; set; }
        [JsonProperty("LocationID")]
        public string LocationId { get; set; }
        [JsonProperty("ExternalTransactionID")]
        public System.Guid ExternalTransactionId { get; set; }

        public ApiLoyaltyReservePointsByAmountRequest() : base()
        {
            Method = RestSharp.Method.POST;
            EnumTallavanCommands = EnumTallavanCommands.ApiLoyaltyReservePointsByAmount;
        }

        public ApiLoyaltyReservePointsByAmountRequest(long ctcId, decimal sum, IOrder order)
            : this()
        {
            Amount = sum;
            ExternalTransactionId = order.Id;
            // Uses the first table: section "Main Hall" with number 5 gives "Main Hall # 5"; with
            // no tables the result is "Table # 0".
            Description = $"{order.Tables.FirstOrDefault()?.RestaurantSection?.Name ?? "Table"} # {order?.Tables.FirstOrDefault()?.Number ?? default(int)}";
            CustomerId = ctcId;
            // Customer and order IDs are stored twice, in the body fields above and in CtcId and
            // OrderId.
            CtcId = ctcId;
            OrderId = order.Id;
            Date = System.DateTimeOffset.Now;
        }
    }
}
