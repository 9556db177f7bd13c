/*
 * Builds the POST body that uploads products for the brand read from application settings.
 * ProductsList starts empty for callers to fill, and each entry becomes one object in the JSON
 * array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public partial class ApiProductPostRequest : ARequest
    {
        [JsonProperty("ProductsList")]
        public List<ProductsList> ProductsList { get; set; }
        [JsonProperty("BrandID")]
        public long BrandId { get; set; }

        public ApiProductPostRequest() : base()
        {
            BrandId = Properties.Settings.Default.BrandId;
            Method = RestSharp.Method.POST;
            EnumTallavanCommands = EnumTallavanCommands.ApiProductPost;
            ProductsList = new List<ProductsList>();
        }
    }

    public class ProductsList
    {
        [JsonProperty("ProductCode")]
        public string ProductCode { get; set; }
        [JsonProperty("Description")]
        public string Description { get; set; }
        /// <summary>
        /// Price is a non-nullable decimal, so the null rule never applies and it is always
        /// written, as 0 when not set.
        /// </summary>
        [JsonProperty("Price", NullValueHandling = NullValueHandling.Ignore)]
        public decimal Price { get; set; }
        [JsonProperty("SearchTag", NullValueHandling = NullValueHandling.Ignore)]
        public string SearchTag { get; set; }
        /// <summary>
        /// GroupId is always written; ProductCode, Description and GroupName have no null rule on
        /// this type, so a null is written as null.
        /// </summary>
        [JsonProperty("GroupID")]
        public long GroupId { get; set; }
        [JsonProperty("GroupName")]
        public string GroupName { get; set; }
        /// <summary>
        /// Nullable, so an unset sub-group ID is omitted rather than sent as 0.
        /// </summary>
        [JsonProperty("SubGroupID", NullValueHandling = NullValueHandling.Ignore)]
        public long? SubGroupId { get; set; }
        [JsonProperty("SubGroupName", NullValueHandling = NullValueHandling.Ignore)]
        public string SubGroupName { get; set; }
        [JsonProperty("Image", NullValueHandling = NullValueHandling.Ignore)]
        public string Image { get; set; }
        /// <summary>
        /// Null omits the Stock key; a value such as 12.5 is written as a JSON number.
        /// </summary>
        [JsonProperty("Stock", NullValueHandling = NullValueHandling.Ignore)]
        public double? Stock { get; set; }
    }
}
