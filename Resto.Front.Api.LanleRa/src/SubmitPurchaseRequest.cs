/*
 * Body and reply of Submit. The request lists customers, the purchase, deals and assets to redeem,
 * each deal or asset given as a key with an applied amount. The reply, with its confirmation and
 * purchase, is sent back whole as the body of CancelPurchase and CancelPayment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class SubmitPurchaseRequest {
        [DataMember(EmitDefaultValue = true)]
        public List<Customer> customers { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }

        /// <summary>
        /// deals and redeemAssets share RedeemA, so both are written as key and appliedAmount
        /// pairs.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<RedeemA> deals { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<RedeemA> redeemAssets { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string quickRegistrationCode { get; set; }
    }

    public class RedeemA {
        [DataMember(EmitDefaultValue = true)]
        public string key { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int appliedAmount { get; set; }
    }

    [DataContract, Serializable]
    public class SumbitPurchaseResponse : BaseResponse {
        [DataMember(EmitDefaultValue = true)]
        public string confirmation { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
    }
}
