/*
 * Data contract pairing a Balance2 with a flag telling whether that balance is used by payment.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class CreditBalance
	{
		[DataMember(EmitDefaultValue = true)]
		public bool usedByPayment { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public Balance2 balance { get; set; }
	}
}
