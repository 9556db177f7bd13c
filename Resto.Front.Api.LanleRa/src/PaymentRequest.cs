/*
 * Body for Payment: customer, purchase and codes are omitted when null, but amount is an int and
 * is always sent, reading 0 when unset.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class PaymentRequest {
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string verificationCode { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string quickRegistrationCode { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int amount { get; set; }
    }
}
