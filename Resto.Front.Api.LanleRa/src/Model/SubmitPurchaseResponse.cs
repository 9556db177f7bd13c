/*
 * Submit result that extends BaseResponse with a confirmation string and a purchase in the same
 * Purchase shape the request sends.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class SubmitPurchaseResponse : BaseResponse
    {
        [DataMember(EmitDefaultValue = true)]
        public string confirmation { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Purchase purchase { get; set; }
    }
}
