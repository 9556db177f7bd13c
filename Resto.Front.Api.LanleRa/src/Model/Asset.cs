/*
 * Data contract for one asset: its identifiers, text, status, image, an optional validity window
 * and whether it can be redeemed. Every member is serialized even when it holds its default value.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Asset
	{
		[DataMember(EmitDefaultValue = true)]
		public string code { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string key { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string name { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string description { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string status { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string image { get; set; }

		/// <summary>
		/// Both validity bounds are nullable, so either bound may be absent.
		/// </summary>
		[DataMember(EmitDefaultValue = true)]
		public DateTime? validFrom { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public DateTime? validUntil { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public bool redeemable { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public NotRedeemableCause nonRedeemableCause { get; set; }
	}
}
