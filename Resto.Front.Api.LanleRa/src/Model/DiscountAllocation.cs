/*
 * Splits a discount over units: how many units, and the integer discount applied to each unit.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class DiscountAllocation
	{
		[DataMember(EmitDefaultValue = true)]
		public int quantity { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public int unitDiscount { get; set; }
	}
}
