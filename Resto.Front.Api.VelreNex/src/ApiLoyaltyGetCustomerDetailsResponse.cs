/*
 * Reads a customer-details reply: the service's numeric customer ID and the first and last name,
 * next to the DefaultResponse<string> fields.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiLoyaltyGetCustomerDetailsResponse : DefaultResponse<string>
    {
        [JsonProperty("CustomerID")]
        public long CustomerId { get; set; }
        [JsonProperty("FirstName")]
        public string FirstName { get; set; }
        [JsonProperty("LastName")]
        public string LastName { get; set; }
    }
}
