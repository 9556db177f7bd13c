/*
 * Result of a payment call. It extends BaseResponse with a confirmation, the updated balance, the
 * list of payments applied and a decimal amount.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Resto.Front.Api.LanleRa.Model
{
    
    [Serializable]
    [DataContract]
    public class PaymentResponse : BaseResponse
    {
        [DataMember(EmitDefaultValue = true)]
        public string confirmation { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string details { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Balance updatedBalance { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public List<PaymentMethod> payments { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string type { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public decimal amount { get; set; }
        
        /// <summary>
        /// JsonIgnore keeps phoneNumber and skip out of JSON in both directions. Their DataMember
        /// attributes still expose them to data-contract serialization.
        /// </summary>
        [JsonIgnore]
        [DataMember(EmitDefaultValue = true)]
        public string phoneNumber { get; set; }
        
        [JsonIgnore]
        [DataMember(EmitDefaultValue = true)]
        public bool skip { get; set; }
    }
}
