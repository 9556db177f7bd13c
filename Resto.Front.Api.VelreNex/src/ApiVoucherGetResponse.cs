/*
 * Reads a voucher lookup reply: the description and image URL, next to the DefaultResponse<string>
 * fields.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiVoucherGetResponse : DefaultResponse<string>
    {
        [JsonProperty("Description")]
        public string Description { get; set; }
        [JsonProperty("ImageUrl")]
        public string ImageUrl { get; set; }
    }
}
