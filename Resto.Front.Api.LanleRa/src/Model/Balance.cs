/*
 * Data contract holding a monetary and a non-monetary balance as whole integers, both always
 * serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class Balance
	{
		[DataMember(EmitDefaultValue = true)]
		public int monetary { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public int nonMonetary { get; set; }
	}
}
