/*
 * Points section of a Membership, made of a Balance plus a usedByPayment flag that is false
 * whenever it is absent.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class PointsBalance
    {
        [DataMember(EmitDefaultValue = true)]
        public bool usedByPayment { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Balance balance { get; set; }
    }
}
