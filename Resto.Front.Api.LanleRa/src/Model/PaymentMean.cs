/*
 * One means of payment on a Purchase, listed in meansOfPayment, made of a type string and an
 * integer amount.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class PaymentMean
    {
        [DataMember(EmitDefaultValue = true)]
        public string type { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public int amount { get; set; }
    }
}
