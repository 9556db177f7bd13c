/*
 * Binds the location list response: Locations holds one Location per site with its IDs, name,
 * suspension flag and region, while the base part is an untyped DefaultResponse<List<object>>.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiLocationGetResponse : DefaultResponse<List<object>>
    {
        /// <summary>
        /// ApiLocationGetRequest
        /// </summary>
        [JsonProperty("Locations")]
        public List<Location> Locations { get; set; }
    }

    /// <summary>
    /// IDs are strings here, while ApiTransactionPostRequest sends LocationID as a long; Suspended
    /// reads false when the key is missing.
    /// </summary>
    public class Location
    {
        [JsonProperty("LocationID")]
        public string LocationId { get; set; }
        [JsonProperty("LocationName")]
        public string LocationName { get; set; }
        [JsonProperty("Suspended")]
        public bool Suspended { get; set; }
        [JsonProperty("OriginLocationID")]
        public string OriginLocationId { get; set; }
        [JsonProperty("RegionID")]
        public string RegionId { get; set; }
        [JsonProperty("RegionName")]
        public string RegionName { get; set; }
    }
}
