/*
 * Builds the GET request that lists product groups, passing BrandID and an optional GroupName as
 * get-or-post parameters rather than in a body.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public partial class ApiProductGetProductGroupsRequest : ARequest
    {
        /// <summary>
        /// Booking brand id(not in body)
        /// </summary>
        [JsonIgnore]
        public long BrandId { get; set; }

        /// <summary>
        /// For GetProductGroups
        /// [JsonIgnore]
        /// </summary>
        [JsonIgnore]
        public string GroupName { get; set; }

        public ApiProductGetProductGroupsRequest() : base()
        {
            // BrandId is read from settings and formatted into GetOrPostParams here, so changing
            // the property later does not change the sent value.
            BrandId = Properties.Settings.Default.BrandId;
            Method = RestSharp.Method.GET;
            EnumTallavanCommands = EnumTallavanCommands.ApiProductGetProductGroups;
            GetOrPostParams = new Dictionary<string, string>();
            GetOrPostParams.Add("BrandID", $"{BrandId}");
        }
        public ApiProductGetProductGroupsRequest(string groupName) : this()
        {
            // Add throws on a duplicate key; here only BrandID exists yet, so this cannot clash. A
            // null groupName is stored as a null value.
            GetOrPostParams.Add("GroupName", groupName);
        }
    }
}
