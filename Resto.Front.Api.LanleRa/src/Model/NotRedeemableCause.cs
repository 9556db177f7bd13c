/*
 * Pairs a code with a message. A RedeemAsset carries this in its nonRedeemableCause member to say
 * why it cannot be redeemed.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class NotRedeemableCause
    {
        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string message { get; set; }
    }
}
