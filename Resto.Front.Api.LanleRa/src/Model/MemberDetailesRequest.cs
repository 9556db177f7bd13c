/*
 * Request body that pairs a customer with a purchase; as a data contract, both members are written
 * even when they are null.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class MemberDetailesRequest
    {
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
    }
}
