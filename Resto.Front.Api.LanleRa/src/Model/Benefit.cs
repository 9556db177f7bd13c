/*
 * One benefit of a deal: its type, its total sum and its per-item details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Benefit
	{
		[DataMember(EmitDefaultValue = true)]
		public string type { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public int sum { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<ExtendedData> extendedData { get; set; }

		/// <summary>
		/// Adds up the discounts of the details whose item LineId matches, and returns 0 when
		/// extendedData is null; discounts 100 and 50 on line "A" give 150.
		/// </summary>
		public int ItemDiscount(string lineId) => extendedData?.Where(a => a.item.LineId == lineId).Sum(a => a.discount) ?? 0;
	}
}
