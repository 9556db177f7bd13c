/*
 * Response to redeeming a basket benefit, extending DefaultResponse<List<string>> with the
 * returned DiscountItem object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class ApiBasketRedeemBenefitResponse : DefaultResponse<List<string>>
    {
        [JsonProperty("DiscountItem")]
        public DiscountItem DiscountItem { get; set; }
    }

    /// <summary>
    /// One redeemed benefit: redemption ID, voucher code and a decimal DiscountAmount that keeps
    /// exact decimal digits.
    /// </summary>
    public class DiscountItem
    {
        [JsonProperty("RedemptionID")]
        public string RedemptionId { get; set; }
        [JsonProperty("DiscountAmount")]
        public decimal DiscountAmount { get; set; }
        [JsonProperty("VoucherCode")]
        public string VoucherCode { get; set; }
    }
}
