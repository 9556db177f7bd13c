/*
 * Request body naming a customer and an order id. quickRegistrationCode is the single member left
 * out of the output when null, because its EmitDefaultValue is false.
 */
using System;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Extensions;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa
{
	[Serializable]
	[DataContract]
	public class Request
	{
		[DataMember(EmitDefaultValue = true)]
		public Customer customer { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public Guid order { get; set; }
		[DataMember(EmitDefaultValue = false)]
		public string quickRegistrationCode { get; set; }
	}
}
