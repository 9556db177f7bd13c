/*
 * Describes the body and the reply of GetBenefits. The request sends customers, the purchase and
 * assets to redeem. The reply nests deals and redeem assets, each with benefits; each benefit
 * carries extendedData per item, and each of those carries discountAllocation entries. Deal and
 * RedeemAsset each have a NotRedeemableCause with a code and a message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class GetBenefitsRequest {
        [DataMember(EmitDefaultValue = true)]
        public List<Customer> customers { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }

        /// <summary>
        /// Its element type differs from the reply's redeemAssets, which holds RedeemAsset.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<Asset> redeemAssets { get; set; }
    }

    /// <summary>
    /// Garvolia.GetBenefits returns null for this whole object when no reply arrives, and its lists
    /// stay null when the JSON omits them.
    /// </summary>
    [DataContract, Serializable]
    public class GetBenefitsResponse : BaseResponse {
        [DataMember(EmitDefaultValue = true)]
        public int totalDiscountsSum { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<Deal> deals { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<RedeemAsset> redeemAssets { get; set; }
    }



    [DataContract, Serializable]
    public class ExtendedData {
        /// <summary>
        /// Points to one purchase line, using the same Item type that the request sends in
        /// Purchase.items.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public Item item { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int discount { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int discountedQuantity { get; set; }

        /// <summary>
        /// Each entry pairs a quantity with a unitDiscount.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<DiscountAllocation> discountAllocation { get; set; }
    }

    [DataContract, Serializable]
    public class Benefit {
        [DataMember(EmitDefaultValue = true)]
        public string type { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int sum { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<ExtendedData> extendedData { get; set; }
    }

    [DataContract, Serializable]
    public class DiscountAllocation {
        [DataMember(EmitDefaultValue = true)]
        public int quantity { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int unitDiscount { get; set; }
    }

    [DataContract, Serializable]
    public class Deal {
        [DataMember(EmitDefaultValue = true)]
        public string key { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string name { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<Benefit> benefits { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public NotRedeemableCause nonRedeemableCause { get; set; }
    }

    [DataContract, Serializable]
    public class RedeemAsset {
        [DataMember(EmitDefaultValue = true)]
        public string key { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string name { get; set; }

        /// <summary>
        /// A bool defaults to false, so a reply without this field reads as not redeemable.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public bool redeemable { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<Benefit> benefits { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public NotRedeemableCause nonRedeemableCause { get; set; }
    }
    [DataContract, Serializable]
    public class NotRedeemableCause {
        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string message { get; set; }
    }
}
