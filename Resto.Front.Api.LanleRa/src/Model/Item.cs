/*
 * Describes one purchase line for JSON and data-contract serialization. Each JSON name is set per
 * property in camelCase, and all amounts are held as whole integers.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    /// <summary>
    /// The only constructor is internal, so code outside this assembly gets an Item through
    /// deserialization rather than through new.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Item
    {
        [JsonProperty("lineId")]
        [DataMember(EmitDefaultValue = true)]
        public string LineId { get; set; }
        
        [JsonProperty("code")]
        [DataMember(EmitDefaultValue = true)]
        public string Code { get; set; }
        
        [JsonProperty("name")]
        [DataMember(EmitDefaultValue = true)]
        public string Name { get; set; }
        
        [JsonProperty("quantity")]
        [DataMember(EmitDefaultValue = true)]
        public int Quantity { get; set; }
        
        [JsonProperty("grossAmount")]
        [DataMember(EmitDefaultValue = true)]
        public int GrossAmount { get; set; }
        
        [JsonProperty("netAmount")]
        [DataMember(EmitDefaultValue = true)]
        public int NetAmount { get; set; }
        
        /// <summary>
        /// When the value is null, the totalTaxAmount key is left out of JSON entirely, while 0 is
        /// still written as 0. The other members are written even at their default values.
        /// </summary>
        [JsonProperty("totalTaxAmount", NullValueHandling = NullValueHandling.Ignore)]
        [DataMember(EmitDefaultValue = true)]
        public int? TotalTaxAmount { get; set; }
        
        [JsonProperty("departmentCode")]
        [DataMember(EmitDefaultValue = true)]
        public string DepartmentCode { get; set; }
        
        [JsonProperty("departmentName")]
        [DataMember(EmitDefaultValue = true)]
        public string DepartmentName { get; set; }

        /// <summary>
        /// Json.NET calls this constructor and matches JSON keys such as lineId to the parameters
        /// by name. A key missing from the JSON passes null, or 0 for the integer amounts.
        /// </summary>
        [JsonConstructor]
        internal Item(string lineId, string code, string name, int quantity, int grossAmount, int netAmount, int? totalTaxAmount, string departmentCode, string departmentName)
        {
            this.LineId = lineId;
            this.Code = code;
            this.Name = name;
            this.Quantity = quantity;
            this.GrossAmount = grossAmount;
            this.NetAmount = netAmount;
            this.TotalTaxAmount = totalTaxAmount;
            this.DepartmentCode = departmentCode;
            this.DepartmentName = departmentName;
        }
    }
}
