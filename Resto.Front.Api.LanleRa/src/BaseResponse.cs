/*
 * Common reply shape with a status string and an error list; the payment, benefits and purchase
 * responses inherit it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class BaseResponse {
        [DataMember(EmitDefaultValue = true)]
        public string status { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public List<Error> errors { get; set; }
    }
}
