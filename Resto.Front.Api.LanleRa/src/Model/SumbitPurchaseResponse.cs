/*
 * Response to a purchase submission: the base response fields plus a confirmation string and the
 * purchase, both written even when null.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class SumbitPurchaseResponse : BaseResponse
    {
        [DataMember(EmitDefaultValue = true)]
        public string confirmation { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
    }
}
