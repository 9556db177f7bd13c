/*
 * Reads the product-groups reply into a list of groups, each with a numeric GroupID and a name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiProductGetProductGroupsResponse : DefaultResponse<string>
    {
        [JsonProperty("ListProductGroup")]
        public List<ListProductGroup> ListProductGroup { get; set; }
    }

    /// <summary>
    /// One element of ListProductGroup, mapped from the GroupID and GroupName JSON fields.
    /// </summary>
    public class ListProductGroup
    {
        [JsonProperty("GroupID")]
        public long GroupId { get; set; }
        [JsonProperty("GroupName")]
        public string GroupName { get; set; }
    }
}
