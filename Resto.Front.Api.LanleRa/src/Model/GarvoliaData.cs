/*
 * Per-order state that the storage service returns for an order id. It holds the found client
 * memberships, entered codes and gift codes, the benefits response, the payment responses, and the
 * purchase request and response. The bonus payment processor reads the clients from it and sets
 * the processed and canceled flags through the storage service.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LanleRa.Model
{
	[Serializable]
	[DataContract]
	public class GarvoliaData
	{
		[DataMember(EmitDefaultValue = true)]
		public Guid orderId { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public bool? processed { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<Membership> clients { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<string> codes { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<string> giftCodes { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public GetBenefitsResponse benefits { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public List<PaymentResponse> payments { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public SubmitPurchaseResponse response { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public bool? canceled { get; set; }
		[DataMember(EmitDefaultValue = true)]
		public SubmitPurchaseRequest request { get; set; }
	}
}
