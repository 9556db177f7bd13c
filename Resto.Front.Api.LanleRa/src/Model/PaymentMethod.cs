/*
 * One entry in a PaymentResponse's payments list, naming the method and its integer amount.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class PaymentMethod
    {
        [DataMember(EmitDefaultValue = true)]
        public string paymentMethod { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public int amount { get; set; }
    }
}
