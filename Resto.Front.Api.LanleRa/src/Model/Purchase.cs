/*
 * Describes a purchase carried by member, payment, submit and void bodies. It holds the open time,
 * the transaction id, integer totals, order type, employee, line items and means of payment.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class Purchase
    {
        [DataMember(EmitDefaultValue = true)]
        public DateTime openTime { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string transactionId { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public int totalAmount { get; set; }
        
        /// <summary>
        /// Only null handling differs from the other members here. A null tax total is dropped from
        /// JSON, while a missing totalAmount reads as 0.
        /// </summary>
        [JsonProperty("totalTaxAmount", NullValueHandling = NullValueHandling.Ignore)]
        [DataMember(EmitDefaultValue = true)]
        public int? totalTaxAmount { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string orderType { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string employee { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public List<Item> items { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public List<PaymentMean> meansOfPayment { get; set; }
    }
}
