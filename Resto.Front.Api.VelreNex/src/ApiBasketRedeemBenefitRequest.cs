/*
 * Defines the body of a basket redeem-benefit POST. It holds an optional customer ID, an optional
 * voucher code, a redemption type and a Basket with order totals and line items. Line items nest,
 * because each BasketItem can carry a ModifierItems list of further BasketItems.
 * TallavanUploader.PostBasketRedeemBenefit overwrites Basket.LocationId before sending, so the
 * caller must always supply a Basket.
 */
using System;
using Newtonsoft.Json;
using RestSharp;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    /// Null properties of the request, such as a missing CustomerId or VoucherCode, are left out of
    /// the JSON instead of being written as null.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ApiBasketRedeemBenefitRequest : ARequest
    {
        public ApiBasketRedeemBenefitRequest()
        {
            Method = Method.POST;
            this.EnumTallavanCommands = EnumTallavanCommands.ApiBasketRedeemBenefit;
            // RedemptionType defaults to 1. As a non-nullable long it is written on every request.
            RedemptionType = 1;
        }

        [JsonProperty("CustomerID")]
        public long? CustomerId { get; set; }

        [JsonProperty("Basket")]
        public Basket Basket { get; set; }

        [JsonProperty("VoucherCode")]
        public string VoucherCode { get; set; }

        [JsonProperty("redemptionType")]
        public long RedemptionType { get; set; }
    }

    /// <summary>
    /// Order header for the redemption. It has no null handling of its own, so a null LocationId,
    /// SourceId or VatNumber is written as null.
    /// </summary>
    public class Basket
    {
        [JsonProperty("OrderID")]
        public long OrderId { get; set; }
        [JsonProperty("LocationID")]
        public string LocationId { get; set; }

        [JsonProperty("OrderDate")]
        public DateTimeOffset OrderDate { get; set; }

        [JsonProperty("BasketItems")]
        public System.Collections.Generic.List<BasketItem> BasketItems { get; set; }

        [JsonProperty("TotalCostExclTax")]
        public Decimal TotalCostExclTax { get; set; }

        [JsonProperty("TotalCost")]
        public Decimal TotalCost { get; set; }

        [JsonProperty("SourceID")]
        public string SourceId { get; set; }

        [JsonProperty("VATNumber")]
        public string VatNumber { get; set; }
    }

    public class BasketItem
    {
        [JsonProperty("ItemID")]
        public long ItemId { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("ProductCode")]
        public string ProductCode { get; set; }

        [JsonProperty("Quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("UnitPrice")]
        public decimal UnitPrice { get; set; }

        [JsonProperty("DiscountAmount")]
        public decimal DiscountAmount { get; set; }

        [JsonProperty("PointsDiscount")]
        public decimal PointsDiscount { get; set; }

        [JsonProperty("TotalAmountExclTax")]
        public decimal TotalAmountExclTax { get; set; }

        [JsonProperty("TotalAmount")]
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Only CustomerID and ModifierItems are dropped from an item's JSON when null. A null Name
        /// or ProductCode is still written.
        /// </summary>
        [JsonProperty("CustomerID",NullValueHandling = NullValueHandling.Ignore)]
        public long? CustomerId { get; set; }

        [JsonProperty("ModifierItems", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<BasketItem> ModifierItems { get; set; }
    }

}
