/*
 * Builds the POST body that reports an order as a transaction: header, customer and location IDs,
 * totals, optional delivery data, and lists of order and payment items. The constructor sets HTTP
 * method, command and defaults for source, channel and sale type, and creates both lists empty for
 * callers to fill. Every type here ignores null members, so unset nullable dates and amounts are
 * omitted, while non-nullable numbers, bools, enums and Guids are always written.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public partial class ApiTransactionPostRequest : ARequest
    {
        [JsonProperty("ApplyRedeeemVoucher")]
        public bool ApplyRedeeemVoucher { get; set; }
        [JsonProperty("ClerkID")]
        public string ClerkId { get; set; }
        [JsonProperty("CloseDateTime")]
        public DateTimeOffset? CloseDateTime { get; set; }
        [JsonProperty("CollectionDate")]
        public DateTimeOffset? CollectionDate { get; set; }
        /// <summary>
        /// CtcId, CustomerCount, LocationId, PaidAmount and TotalAmount are non-nullable, so they
        /// are written as 0 when never set.
        /// </summary>
        [JsonProperty("CtcID")]
        public long CtcId { get; set; }
        [JsonProperty("Currency")]
        public string Currency { get; set; }
        [JsonProperty("CustomerCount")]
        public long CustomerCount { get; set; }
        [JsonProperty("CustomField1")]
        public string CustomField1 { get; set; }
        [JsonProperty("CustomField2")]
        public string CustomField2 { get; set; }
        [JsonProperty("CustomField3")]
        public string CustomField3 { get; set; }
        [JsonProperty("EarnPoints")]
        public bool EarnPoints { get; set; }
        [JsonProperty("ExternalCustomerID")]
        public string ExternalCustomerId { get; set; }
        [JsonProperty("ExternalCustomerSource")]
        public string ExternalCustomerSource { get; set; }

        /// <summary>
        /// ExternalLocationID is a string and omitted when null, while LocationID below is a long
        /// and always present.
        /// </summary>
        [JsonProperty("ExternalLocationID")]
        public string ExternalLocationId { get; set; }
        [JsonProperty("Gross")]
        public decimal? Gross { get; set; }
        [JsonProperty("LocationID")]
        public long LocationId { get; set; }
        [JsonProperty("LoyaltyCardNumber")]
        public string LoyaltyCardNumber { get; set; }
        [JsonProperty("MemberNumber")]
        public string MemberNumber { get; set; }
        [JsonProperty("NotificationType")]
        public string NotificationType { get; set; }
        [JsonProperty("OpenDateTime")]
        public DateTimeOffset? OpenDateTime { get; set; }
        [JsonProperty("OrderChannelID")]
        public EnumOrderChannels OrderChannelId { get; set; }
        [JsonProperty("OrderDate")]
        public DateTimeOffset? OrderDate { get; set; }
        [JsonProperty("OrderDelivery")]
        public OrderDelivery OrderDelivery { get; set; }
        /// <summary>
        /// Required.Always makes Json.NET throw when serializing a null value; OrderId is a Guid,
        /// so it can never be null and is always written.
        /// </summary>
        [JsonProperty("OrderID", Required = Required.Always)]
        public Guid OrderId { get; set; }
        /// <summary>
        /// Setting OrderItems to null makes serialization throw because of Required.Always; the
        /// constructor's empty list is written as [].
        /// </summary>
        [JsonProperty("OrderItems", Required = Required.Always)]
        public List<OrderItem> OrderItems { get; set; }
        [JsonProperty("OrderStatusID")]
        public EnumOrderStatus OrderStatusId { get; set; }
        [JsonProperty("OrderTypeID")]
        public EnumOrderTypes OrderTypeId { get; set; }
        [JsonProperty("PaidAmount")]
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// PaymentItems has no Required rule: null omits the key, and an empty list is written as
        /// [].
        /// </summary>
        [JsonProperty("PaymentItems")]
        public List<PaymentItem> PaymentItems { get; set; }
        [JsonProperty("ReceiptCode")]
        public string ReceiptCode { get; set; }
        [JsonProperty("SaleTypeID")]
        public EnumSaleTypes SaleTypeId { get; set; }
        [JsonProperty("ServiceChargeAmount")]
        public decimal? ServiceChargeAmount { get; set; }
        [JsonProperty("Source")]
        public string Source { get; set; }
        [JsonProperty("TableNumber")]
        public string TableNumber { get; set; }
        [JsonProperty("Tax")]
        public decimal? Tax { get; set; }
        [JsonProperty("TillID")]
        public string TillId { get; set; }
        [JsonProperty("TotalAmount")]
        public decimal TotalAmount { get; set; }
        [JsonProperty("TotalDiscountAmount")]
        public decimal? TotalDiscountAmount { get; set; }
        [JsonProperty("VoucherCode")]
        public string VoucherCode { get; set; }

        /// <summary>
        /// Runs before any caller code, so each value set here is a default callers may overwrite;
        /// OrderStatusId and OrderTypeId get no value here.
        /// </summary>
        public ApiTransactionPostRequest() : base()
        {
            Source = "braratro";
            Method = RestSharp.Method.POST;
            EnumTallavanCommands = EnumTallavanCommands.ApiTransactionPost;
            OrderChannelId = EnumOrderChannels.InStore;
            SaleTypeId = EnumSaleTypes.Sale;
            PaymentItems = new List<PaymentItem>();
            OrderItems = new List<OrderItem>();
        }
    }

    /// <summary>
    /// Delivery details; DeliveryId is a Guid and Enabled and Prepaid are bools, so these three are
    /// written even when unset, while null strings and times are dropped.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class OrderDelivery
    {
        [JsonProperty("CollectionCode")]
        public string CollectionCode { get; set; }
        [JsonProperty("DeliveryTime")]
        public DateTimeOffset? DeliveryTime { get; set; }
        [JsonProperty("DeliveryDueTime")]
        public DateTimeOffset? DeliveryDueTime { get; set; }
        [JsonProperty("DeliveryId")]
        public Guid DeliveryId { get; set; }
        [JsonProperty("DeliveryInfo")]
        public string DeliveryInfo { get; set; }
        [JsonProperty("DeliveryMode")]
        public string DeliveryMode { get; set; }
        [JsonProperty("DeliveryOrigin")]
        public string DeliveryOrigin { get; set; }
        [JsonProperty("DeliveryState")]
        public string DeliveryState { get; set; }
        [JsonProperty("DeliveredTime")]
        public DateTimeOffset? DeliveredTime { get; set; }
        [JsonProperty("DeviceName")]
        public string DeviceName { get; set; }
        [JsonProperty("Enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("Prepaid")]
        public bool Prepaid { get; set; }
        [JsonProperty("ProductionDueTime")]
        public DateTimeOffset? ProductionDueTime { get; set; }
        /// <summary>
        /// The address is written under the key Shpipping_Address as spelled here, and omitted when
        /// null.
        /// </summary>
        [JsonProperty("Shpipping_Address")]
        public ShpippingAddress ShpippingAddress { get; set; }
    }

    /// <summary>
    /// Every member is a string or nullable double, so null fields are omitted and an address with
    /// nothing set is written as {}.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ShpippingAddress
    {
        [JsonProperty("address1")]
        public string Address1 { get; set; }
        [JsonProperty("address2")]
        public string Address2 { get; set; }
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("company")]
        public string Company { get; set; }
        [JsonProperty("country")]
        public string Country { get; set; }
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        [JsonProperty("latitude")]
        public double? Latitude { get; set; }
        [JsonProperty("longitude")]
        public double? Longitude { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
        [JsonProperty("province")]
        public string Province { get; set; }
        [JsonProperty("zip")]
        public string Zip { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("country_code")]
        public string CountryCode { get; set; }
        [JsonProperty("province_code")]
        public string ProvinceCode { get; set; }
    }

    /// <summary>
    /// One order line: ItemId and Quantity are always written, while prices, tax, gross, discount
    /// and codes are omitted when null; nothing here computes or checks the totals.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class OrderItem
    {
        [JsonProperty("ItemID")]
        public Guid ItemId { get; set; }
        [JsonProperty("ItemName")]
        public string ItemName { get; set; }
        [JsonProperty("ItemGroupName")]
        public string ItemGroupName { get; set; }
        [JsonProperty("ItemSubGroupName")]
        public string ItemSubGroupName { get; set; }
        [JsonProperty("ItemDesc")]
        public string ItemDesc { get; set; }
        [JsonProperty("ItemPrice")]
        public decimal? ItemPrice { get; set; }
        [JsonProperty("Quantity")]
        public decimal Quantity { get; set; }
        [JsonProperty("TotalPrice")]
        public decimal? TotalPrice { get; set; }
        [JsonProperty("Tax")]
        public decimal? Tax { get; set; }
        [JsonProperty("Gross")]
        public decimal? Gross { get; set; }
        [JsonProperty("DiscountAmount")]
        public decimal? DiscountAmount { get; set; }
        [JsonProperty("ProductCode")]
        public string ProductCode { get; set; }
        [JsonProperty("VoucherCode")]
        public string VoucherCode { get; set; }
    }

    /// <summary>
    /// One payment: the PaymentMethodId enum is always written; PointsReservationCode repeats the
    /// null rule on its own attribute and has the same JSON name and type as the code in
    /// ApiLoyaltyCancelReservePointsRequest.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class PaymentItem
    {
        [JsonProperty("PaymentDate")]
        public DateTimeOffset? PaymentDate { get; set; }
        [JsonProperty("PaymentMethodID")]
        public EnumPaymentMethods PaymentMethodId { get; set; }
        [JsonProperty("AmountPaid")]
        public decimal? AmountPaid { get; set; }
        [JsonProperty("CardNumber")]
        public string CardNumber { get; set; }
        [JsonProperty("PaymentDesc")]
        public string PaymentDesc { get; set; }
        [JsonProperty("PointsReservationCode", NullValueHandling = NullValueHandling.Ignore)]
        public long? PointsReservationCode { get; set; }
    }
}
