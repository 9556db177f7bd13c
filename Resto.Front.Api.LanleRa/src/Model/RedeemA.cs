/*
 * Pairs a key with an applied integer amount. SubmitPurchaseRequest uses it for both its deals and
 * its redeemAssets.
 */
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    public class RedeemA
    {
        [DataMember(EmitDefaultValue = true)]
        public string key { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public int appliedAmount { get; set; }
    }
}
