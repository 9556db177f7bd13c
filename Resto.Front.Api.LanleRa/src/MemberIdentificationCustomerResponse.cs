/*
 * Describes the membership payload of a member-details response: personal fields, consent flags,
 * balances, assets, tags and a linked customer, with defaults emitted for every member.
 * MemberDetailsResponse inherits from BaseResponse and adds only the membership object.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Extensions;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa
{
	public class MemberDetailsResponse : BaseResponse
    {
		[DataMember(EmitDefaultValue = true)]
		public Membership membership { get; set; }
	}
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
		/// birthdayMonth is an int kept apart from the birthday string, and nothing here keeps the
		/// two consistent.
		/// </summary>
		[DataMember(EmitDefaultValue = true)]
		public int birthdayMonth { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public bool allowSMS { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public bool allowEmail { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string commonExtId { get; set; }
		/// <summary>
		/// createdOn is a non-nullable DateTime, so when it is unset it holds DateTime.MinValue and
		/// is still emitted.
		/// </summary>
		[DataMember(EmitDefaultValue = true)]
		public DateTime createdOn { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string status { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public PointsBalance pointsBalance { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public CreditBalance creditBalance { get; set; }
		/// <summary>
		/// assets and tags have no initializer, so a newly constructed Membership holds null for
		/// both.
		/// </summary>
		[DataMember(EmitDefaultValue = true)]
		public List<Asset> assets { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<string> tags { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public bool main { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public Customer customer { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string Code { get; set; }
		/// <summary>
		/// Codes and GiftCodes start as empty lists when constructed, so code building a Membership
		/// can add to them without a null check.
		/// </summary>
		[DataMember(EmitDefaultValue = true)]
		public List<string> Codes { get; set; } = new List<string>();
		[DataMember(EmitDefaultValue = true)]
		public List<string> GiftCodes { get; set; } = new List<string>();
		/// <summary>
		/// Amount is nullable, so an unset amount stays null rather than becoming zero.
		/// </summary>
		[DataMember(EmitDefaultValue = true)]
		public decimal? Amount { get; set; }
	}
}
