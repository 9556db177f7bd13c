/*
 * Purchase and line-item data shared by the member, payment, benefits and submit requests, and
 * returned in the submit reply.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa {
    [DataContract, Serializable]
    public class Purchase {
        /// <summary>
        /// A DateTime is never null, so Send always writes it; if left unset it goes out as
        /// DateTime.MinValue.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public DateTime openTime { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string transactionId { get; set; }

        /// <summary>
        /// Amounts and quantities here are int, so fractional values must be converted before they
        /// are set.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public int totalAmount { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string orderType { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string employee { get; set; }

        /// <summary>
        /// Each Item also serves as the item reference in benefit extendedData.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<Item> items { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public List<PaymentMean> meansOfPayment { get; set; }
    }

    [DataContract, Serializable]
    public class Item {
        [DataMember(EmitDefaultValue = true)]
        public string lineId { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string name { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int quantity { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int grossAmount { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public int netAmount { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string departmentCode { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public string departmentName { get; set; }
    }

}
