/*
 * Submit call body holding a list of customers, rather than the single customer of the other
 * requests. It also holds the purchase, the deals and redeemed assets applied, and a quick
 * registration code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class SubmitPurchaseRequest
    {
        [DataMember(EmitDefaultValue = true)]
        public List<Customer> customers { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
        
        /// <summary>
        /// deals and redeemAssets share the RedeemA shape of a key plus an applied amount.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<RedeemA> deals { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public List<RedeemA> redeemAssets { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string quickRegistrationCode { get; set; }
    }
}
