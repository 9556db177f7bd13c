/*
 * Body for GetMemberDetails: one customer and a purchase, each left out of the JSON when null.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class MemberDetailesRequest {
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
    }
}
