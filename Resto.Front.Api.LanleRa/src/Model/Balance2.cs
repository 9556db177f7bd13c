/*
 * Same shape as Balance, a monetary and non-monetary integer pair; CreditBalance uses this type.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Balance2
	{
		[DataMember(EmitDefaultValue = true)]
		public int monetary { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public int nonMonetary { get; set; }
	}
}
