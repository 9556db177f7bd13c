/*
 * Identifiers for one customer. Send drops null properties, so only the identifiers that are
 * actually set reach the service.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class Customer {
        [DataMember(EmitDefaultValue = true)]
        public string phoneNumber { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string govid { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string memberId { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string appClientId { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string customIdentifier { get; set; }
    }
}
