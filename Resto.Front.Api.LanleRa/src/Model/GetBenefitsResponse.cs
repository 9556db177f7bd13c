/*
 * Benefits result that extends BaseResponse with the total discount sum, the granted deals and the
 * redeem assets; GarvoliaData keeps one per order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class GetBenefitsResponse : BaseResponse
	{
		[DataMember(EmitDefaultValue = true)]
		public int totalDiscountsSum { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public List<Deal> deals { get; set; }

		[DataMember(EmitDefaultValue = true)]
		public List<RedeemAsset> redeemAssets { get; set; }
	}
}
