/*
 * Reply to Payment, adding a confirmation, details, an updated balance and the payment split to
 * the common status and errors.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class PaymentResponse : BaseResponse {
        [DataMember(EmitDefaultValue = true)]
        public string confirmation { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string details { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public Balance updatedBalance { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<PaymentMethod> payments { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string type { get; set; }

        /// <summary>
        /// A decimal, unlike the int amounts elsewhere, so a fractional value in the reply is kept.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public decimal amount { get; set; }

        /// <summary>
        /// JsonIgnore keeps phoneNumber and skip out of JSON reading and writing, so they are never
        /// filled from the reply and only hold values that code sets after deserializing.
        /// </summary>
        [JsonIgnore]
        [DataMember(EmitDefaultValue = true)]
        public string phoneNumber { get; set; }

        [JsonIgnore]
        [DataMember(EmitDefaultValue = true)]
        public bool skip { get; set; }
    }
    [DataContract, Serializable]
    public class PaymentMethod {
        [DataMember(EmitDefaultValue = true)]
        public string paymentMethod { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int amount { get; set; }
    }
}
