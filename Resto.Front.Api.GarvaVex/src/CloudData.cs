/*
 * Plain data classes for a bonus and loyalty exchange, with no logic beyond one default value.
 * PurchaseRequest wraps a CalculationQuery built from Client, Shop, Cashier and Row lists.
 * PurchaseResponse, RegisterResponse, BalanceResponse and ReturnResponse all inherit errorCode,
 * hint and description from BaseResponse. CloudData gathers one order's state: the order id, the
 * client, the last PurchaseResponse, the promocode and the Row lists. Row and Client are shared
 * across requests, responses and CloudData, so changing their members affects every one of those
 * shapes.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Объект Cloud Data.
    /// </summary>
    public class CloudData
    {
        /// <summary>
        /// Идентификатор текущего заказа.
        /// </summary>
        public Guid orderId { get; set; }

        /// <summary>
        /// Текущий клиент.
        /// </summary>
        public Client client { get; set; }
        /// <summary>
        /// Nullable, so it has three states: null means no value was assigned, which is separate
        /// from an explicit false.
        /// </summary>
        public bool? processed { get; set; }

        /// <summary>
        /// Объект покупки (PurchaseResponse) текущего заказа.
        /// </summary>
        public PurchaseResponse purchase { get; set; }
        /// <summary>
        /// Held apart from purchase, so it can be set before any PurchaseResponse exists.
        /// </summary>
        public string promocode { get; set; }
        public bool paid { get; set; }

        /// <summary>
        /// Список объектов Row текущего заказа.
        /// </summary>
        public List<Row> items { get; set; }
        /// <summary>
        /// A whole number, unlike the decimal bonus amounts in Bonuses and ClientBonuses; a
        /// fractional amount must be rounded before it is stored here.
        /// </summary>
        public int bonus { get; set; }
        public Guid client_id { get; set; }
        /// <summary>
        /// Has the same Row type as items, but it is a separate property, so filling one list
        /// leaves the other unchanged.
        /// </summary>
        public List<Row> rows { get; set; }
        /// <summary>
        /// Stored on its own, so it is not recalculated when rows or items change.
        /// </summary>
        public decimal sum { get; set; }
    }

    /// <summary>
    /// txid is carried next to the query and identifies the transaction apart from the calculation
    /// data.
    /// </summary>
    public class PurchaseRequest
    {
        public string txid { get; set; }
        public CalculationQuery calculationQuery { get; set; }
    }

    public class ReturnRequest
    {
        /// <summary>
        /// Every refund detail sits in the nested Transaction object.
        /// </summary>
        public Transaction transaction { get; set; }
    }

    /// <summary>
    /// Timestamps are kept as strings, so the text format must be produced by the code that fills
    /// this object.
    /// </summary>
    public class Transaction
    {
        public string id { get; set; }
        public string executedAt { get; set; }
        public string purchaseId { get; set; }
        public decimal refundAmount { get; set; }
        public string shopCode { get; set; }
        public string shopName { get; set; }
        public List<Item> items { get; set; }
    }

    public class Text
    {
        public string align { get; set; }
        public string value { get; set; }
    }

    public class Table
    {
        public string left { get; set; }
        public string right { get; set; }
    }

    /// <summary>
    /// Holds a type string next to three optional parts: text, table and barcode. Nothing here
    /// makes the filled part match type.
    /// </summary>
    public class ReceiptInfo
    {
        public string type { get; set; }
        public Text text { get; set; }
        public Table table { get; set; }
        public BarCode barcode { get; set; }
    }

    public class BarCode
    {
        public string data { get; set; }
    }

    public class Item
    {
        public string sku { get; set; }
        public string itemTitle { get; set; }
        public decimal price { get; set; }
        public decimal itemCount { get; set; }
    }

    /// <summary>
    /// On failure the inherited error fields may be the only ones set, so the other members can be
    /// null.
    /// </summary>
    public class PurchaseResponse : BaseResponse
    {
        public List<ReceiptInfo> receiptInfo { get; set; }
        public string ticket { get; set; }
        public ClientBonuses clientBonuses { get; set; }
        public CalculationResult calculationResult { get; set; }
    }

    /// <summary>
    /// total is a single value, while each Row also carries its own discounts in
    /// CalculationResultDiscount.
    /// </summary>
    public class CalculationResult
    {
        public Summary summary { get; set; }
        public Bonuses bonuses { get; set; }
        public List<Row> rows { get; set; }
        public PromocodeResult promocode { get; set; }
        public decimal total { get; set; }
    }

    /// <summary>
    /// When applied is false, error can explain the reason. Both members are independent
    /// properties, so nothing here requires error to be set.
    /// </summary>
    public class PromocodeResult
    {
        public bool applied { get; set; }
        public Error error { get; set; }
    }

    public class Error
    {
        public string description { get; set; }
    }

    public class Bonuses
    {
        public decimal applied { get; set; }
        public decimal collected { get; set; }
        public decimal maxToApply { get; set; }
    }

    public class Summary
    {
        public decimal totalDIscount { get; set; }
    }

    public class ClientBonuses
    {
        public decimal available { get; set; }
        public decimal pending { get; set; }
        public decimal reserved { get; set; }
        public decimal total { get; set; }
    }

    /// <summary>
    /// applyBonuses and collectBonuses are nullable, so null stands for "not given", which is
    /// separate from zero.
    /// </summary>
    public class CalculationQuery
    {
        public Client client { get; set; }
        public Shop shop { get; set; }
        public Cashier cashier { get; set; }
        public string executedAt { get; set; }
        public int? applyBonuses { get; set; }
        public decimal? collectBonuses { get; set; }
        public string promocode { get; set; }
        public List<Row> rows { get; set; }
        /// <summary>
        /// Read from application settings each time a query is constructed, so a settings change
        /// affects only queries built afterwards. The type is float, while the money values nearby
        /// are decimal.
        /// </summary>
        public float discountRoundStep { get; set; } = Resto.Front.Api.GarvaVex.Properties.Settings.Default.discountRoundStep;
    }

    /// <summary>
    /// manualDiscount is an input on the row, and discounts holds the split of discounts by kind.
    /// </summary>
    public class Row
    {
        public decimal qty { get; set; }
        public CloudDataRowProduct product { get; set; }
        public decimal manualDiscount { get; set; }
        public CalculationResultDiscount discounts { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can assign the id. Nullable, so a
        /// row can exist with no id.
        /// </summary>
        public Guid? Id { get; internal set; }
    }

    public class CloudDataRowProduct
    {
        public string sku { get; set; }
        public string title { get; set; }
        public decimal blackPrice { get; set; }
        public string categoryExternalId { get; set; }
        public string category { get; set; }
        public string externalId { get; set; }
    }

    public class CalculationResultDiscount
    {
        public decimal auto { get; set; }
        public decimal manual { get; set; }
        public decimal promocode { get; set; }
        public decimal offer { get; set; }
        public decimal rounding { get; set; }
    }

    public class RegisterRequest
    {
        public Client client { get; set; }
        public Shop shop { get; set; }
        public Cashier cashier { get; set; }
        public string phoneNumber { get; set; }
    }

    /// <summary>
    /// bonuses lists separate amounts, each with its own expireAt string.
    /// </summary>
    public class RegisterResponse : BaseResponse
    {
        public Client client { get; set; }
        public List<Bonus> bonuses { get; set; }
    }

    public class Bonus
    {
        public decimal amount { get; set; }
        public string expireAt { get; set; }
    }

    public class Shop
    {
        public string code { get; set; }
        public string name { get; set; }
    }

    public class Cashier
    {
        public string code { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Three separate lookup keys; nothing here requires any one of them to be filled.
    /// </summary>
    public class BalanceRequest
    {
        public string phoneNumber { get; set; }
        public string card { get; set; }
        public string externalId { get; set; }
    }

    public class BalanceResponse : BaseResponse
    {
        public Client client { get; set; }
    }

    /// <summary>
    /// Most numeric and flag members are nullable, so a partial client record can leave them null
    /// instead of zero or false.
    /// </summary>
    public class Client
    {
        public decimal? bonuses { get; set; }
        public decimal? pendingBonuses { get; set; }
        public string phoneNumber { get; set; }
        public string email { get; set; }
        public string surname { get; set; }
        public string name { get; set; }
        public string patronymicName { get; set; }
        public string fullName { get; set; }
        public int? gender { get; set; }
        public string birthdate { get; set; }
        public string card { get; set; }
        public string cardString { get; set; }
        public bool? isEmailSubscribed { get; set; }
        public bool? isPhoneSubscribed { get; set; }
        public string externalId { get; set; }
        public Dictionary<string, string> extraFields { get; set; }
        public int? level { get; set; }
        /// <summary>
        /// Refers back to Client, so a client can nest further clients to any depth.
        /// </summary>
        public List<Client> children { get; set; }
    }

    /// <summary>
    /// errorCode is nullable, so a missing code is kept separate from a code of zero.
    /// </summary>
    public class BaseResponse
    {
        public int? errorCode { get; set; }
        public string hint { get; set; }
        public string description { get; set; }
    }

    public class ReturnResponse : BaseResponse
    {
        /// <summary>
        /// Unlike most members in this file, this property name starts with a capital letter.
        /// </summary>
        public Confirmation Confirmation { get; set; }
    }

    public class Confirmation
    {
        public decimal refundAmount { get; set; }
    }

    /// <summary>
    /// dateTime is a DateTime, whereas the other timestamps in this file are strings.
    /// </summary>
    public class CashOperationData
    {
        public string cardString { get; set; }
        public decimal collectBonuses { get; set; }
        public DateTime dateTime { get; set; }
        public string deviceId { get; set; }
        public decimal sum { get; set; }
    }

    /// <summary>
    /// Объект запроса чекина
    /// </summary>
    public class CheckinRequest
    {
        /// <summary>
        /// Значение чекина
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Pin-код кассира.
        /// </summary>
        public string WaiterPin { get; set; }
    }
}
