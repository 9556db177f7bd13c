/*
 * Builds the POST body that creates a product group under the brand read from application
 * settings; a null GroupName is left out of the JSON.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public partial class ApiProductPostProductGroupRequest : ARequest
    {
        [JsonProperty("GroupName")]
        public string GroupName { get; set; }
        /// <summary>
        /// BrandId and GroupId are non-nullable longs with private setters, so both are always
        /// written.
        /// </summary>
        [JsonProperty("BrandID")]
        public long BrandId { get; private set; }
        [JsonProperty("GroupID")]
        public long GroupId { get; private set; }

        public ApiProductPostProductGroupRequest() : base()
        {
            BrandId = Properties.Settings.Default.BrandId;
            Method = RestSharp.Method.POST;
            EnumTallavanCommands = EnumTallavanCommands.ApiProductPostProductGroup;
        }
    }
}
