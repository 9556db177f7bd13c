/*
 * Request body that pairs a customer with a purchase. Both are written even when null, because
 * EmitDefaultValue is true.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{    
    [Serializable]
    [DataContract]
    public class MemberDetailsRequest
    {
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
    }
}
