/*
 * Per-item detail of a Benefit: the item, its discount, the discounted quantity and how the
 * discount spreads over units. Benefit.ItemDiscount sums the discount field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class ExtendedData
	{
		[DataMember(EmitDefaultValue = true)]
		public Item item { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public int discount { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public int discountedQuantity { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public List<DiscountAllocation> discountAllocation { get; set; }
	}
}
