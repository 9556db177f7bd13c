/*
 * Contact ID lookup result: CtcIDs binds a list of matches, each an ID with its MD5 string, and
 * CtcID binds a single ID, 0 when the key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiContactGetContactIDsByResponse : DefaultResponse<string>
    {
        [JsonProperty("CtcIDs")]
        public List<CtcIds> CtcIDs { get; set; }
        [JsonProperty("CtcID")]
        public long CtcID { get; set; }
    }

    public class CtcIds
    {
        [JsonProperty("CtcID")]
        public long CtcId { get; set; }
        [JsonProperty("MD5")]
        public string Md5 { get; set; }
    }
}
