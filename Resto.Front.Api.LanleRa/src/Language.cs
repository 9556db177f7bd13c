/*
 * Data-contract types for a payment mean, which is a type label with an amount, and for a credit
 * balance with a usage flag. Every member is emitted even when it holds its default value.
 */
using System;
using Resto.Front.Api.LanleRa.Extensions;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa
{
    [Serializable]
    [DataContract]
    public class PaymentMean
    {
        [DataMember(EmitDefaultValue = true)]
        public String type { get; set; }
        /// <summary>
        /// The amount is an int, so it cannot hold fractional values.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public int amount { get; set; }
    }
    [Serializable]
    [DataContract]
    public class CreditBalance
    {
        [DataMember(EmitDefaultValue = true)]
        public bool usedByPayment { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public Balance2 balance { get; set; }
    }
}
