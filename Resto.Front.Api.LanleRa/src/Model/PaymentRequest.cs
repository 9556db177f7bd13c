/*
 * Payment call body holding the customer, the purchase, optional verification and quick
 * registration codes, and the integer amount to pay.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class PaymentRequest
    {
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string verificationCode { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string quickRegistrationCode { get; set; }
        
        /// <summary>
        /// Written as 0 when unset, because EmitDefaultValue is true. The matching amount in
        /// PaymentResponse is a decimal.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public int amount { get; set; }
    }
}
