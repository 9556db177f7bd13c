/*
 * Holds a member's profile, balances, assets, tags and codes. Wire names follow the property names
 * exactly, so most are camelCase, while Codes, GiftCodes, Code and Amount keep their leading
 * capital.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
    [Serializable]
    [DataContract]
    public class Membership
    {
        [DataMember(EmitDefaultValue = true)]
        public string firstName { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string lastName { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string phoneNumber { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string email { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string gender { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string birthday { get; set; }
        
        /// <summary>
        /// Value-type members such as birthdayMonth, allowSMS and createdOn cannot be null. A
        /// missing value therefore reads as 0, false or DateTime.MinValue.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public int birthdayMonth { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public bool allowSMS { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public bool allowEmail { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string commonExtId { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public DateTime createdOn { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string status { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public PointsBalance pointsBalance { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public CreditBalance creditBalance { get; set; }
        
        /// <summary>
        /// assets and tags start null and stay null when absent, unlike the two code lists below.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<Asset> assets { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public List<String> tags { get; set; }
        
        /// <summary>
        /// Codes and GiftCodes start as empty lists, so callers can add to them without a null
        /// check. By default, Json.NET fills such an existing list instead of replacing it.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public List<String> Codes { get; set; } = new List<string>();
        
        [DataMember(EmitDefaultValue = true)]
        public List<String> GiftCodes { get; set; } = new List<string>();
        
        [DataMember(EmitDefaultValue = true)]
        public bool main { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public Customer customer { get; set; }
        
        [DataMember(EmitDefaultValue = true)]
        public string Code { get; set; }
        
        /// <summary>
        /// Amount is nullable, so an absent value stays null rather than becoming 0.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public decimal? Amount { get; set; }
    }
}
