/*
 * One deal in a benefits response, with its key, name, benefits and non-redeemable cause. Each
 * benefit can report one line's discount through ItemDiscount.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Deal
	{
		[DataMember(EmitDefaultValue = true)]
		public string key { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public string name { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public List<Benefit> benefits { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public NotRedeemableCause nonRedeemableCause { get; set; }
	}
}
