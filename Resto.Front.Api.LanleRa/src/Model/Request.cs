/*
 * Holds a customer, an order Guid and an optional quick registration code. An unset order is
 * written as Guid.Empty.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class Request
    {
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Guid order { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves a null code out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string quickRegistrationCode { get; set; }
    }
}
