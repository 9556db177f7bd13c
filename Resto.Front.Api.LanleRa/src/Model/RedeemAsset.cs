/*
 * An asset offered for redemption, with its key, name, benefits and code, a redeemable flag, and a
 * cause when it cannot be redeemed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class RedeemAsset
    {
        [DataMember(EmitDefaultValue = true)]
        public string key { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string name { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public bool redeemable { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public List<Benefit> benefits { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }
        
        /// <summary>
        /// The wire name is nonRedeemableCause, taken from the property name rather than from the
        /// NotRedeemableCause type name.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public NotRedeemableCause nonRedeemableCause { get; set; }
    }
}
