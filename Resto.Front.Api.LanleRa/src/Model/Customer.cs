/*
 * Identifies one customer by any of several keys: phone number, govid, member id, app client id or
 * a custom identifier. GetBenefitsRequest carries a list of these.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Customer
	{
		[DataMember(EmitDefaultValue = true)]
		public string phoneNumber { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string govid { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string memberId { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string appClientId { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public string customIdentifier { get; set; }
	}
}
