/*
 * Request body listing the customers, the purchase and the assets to redeem; each member is
 * serialized even when null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class GetBenefitsRequest
	{
		[DataMember(EmitDefaultValue = true)]
		public List<Customer> customers { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public Purchase purchase { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<Asset> redeemAssets { get; set; }
	}
}
