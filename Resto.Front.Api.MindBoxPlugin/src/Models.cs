/*
 * Defines plain data classes for customer, balance, order, promotion, coupon and bonus-point data,
 * sent as requests and read back as responses. Request classes pair a Customer and/or an Order
 * with a pointOfContact string, and every response class inherits status and validationMessages
 * from BaseResponse. Most objects carry their identifiers in the shared Ids shape, so one object
 * can be matched by any of several keys. The only logic is one ToString override; unset reference
 * properties stay null and unset decimals stay zero.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.MindBoxPlugin
{
    /// <summary>
    /// Each property is an independent identifier slot; nothing here requires any of them to be
    /// set, so any may be null.
    /// </summary>
    public class Ids
    {
        public string mindboxId { get; set; }
        public string externalId { get; set; }
        public string number { get; set; }
        public string code { get; set; }
        public string systemName { get; set; }
    }

    public class DiscountCard
    {
        public Ids ids { get; set; }
    }

    public class CustomFields
    {
        public string rank { get; set; }
    }

    public class Customer
    {
        public Ids ids { get; set; }
        public string mobilePhone { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string birthDate { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays null rather than reading as false.
        /// </summary>
        public bool? isMobilePhoneConfirmed { get; set; }
        public string processingStatus { get; set; }
        /// <summary>
        /// Both a single discountCard and a discountCards list are carried; nothing in these
        /// classes keeps the two consistent.
        /// </summary>
        public DiscountCard discountCard { get; set; }
        public List<DiscountCard> discountCards { get; set; }
        public CustomFields customFields { get; set; }
    }

    public class Balance
    {
        public string systemName { get; set; }
        public decimal total { get; set; }
        public decimal available { get; set; }
    }

    public class ValidationMessage
    {
        public string message { get; set; }
    }

    /// <summary>
    /// Base for every response type; validationMessages stays null unless filled, so check it
    /// before iterating.
    /// </summary>
    public class BaseResponse
    {
        public string status { get; set; }
        public List<ValidationMessage> validationMessages { get; set; }
    }

    public class CustomerRequest
    {
        public Customer customer { get; set; }
        public string authentificationCode { get; set; }
        public string pointOfContact { get; set; }
    }

    public class CustomerResponse : BaseResponse
    {
        public Customer customer { get; set; }
        public List<Balance> balances { get; set; }
    }

    public class SmsConfirmation
    {
        public string code { get; set; }
        public string processingStatus { get; set; }
    }

    public class SmsConfirmRequest
    {
        public Customer customer { get; set; }
        public SmsConfirmation smsConfirmation { get; set; }
        public string pointOfContact { get; set; }
    }

    public class SmsConfirmResponse : BaseResponse
    {
        public SmsConfirmation smsConfirmation { get; set; }
    }

    public class Product
    {
        /// <summary>
        /// Unlike the other id holders, this is an open dictionary keyed by identifier name, so a
        /// product can carry any identifier without a new property.
        /// </summary>
        public Dictionary<string, string> ids { get; set; }
    }

    public class Status
    {
        public Ids ids { get; set; }
    }

    public class Promotion
    {
        public Ids ids { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }

    public class RequestedPromotion
    {
        public string type { get; set; }
        public decimal amount { get; set; }
        public Promotion promotion { get; set; }
    }

    public class Line
    {
        public Product product { get; set; }
        public string lineId { get; set; }
        public string lineNumber { get; set; }
        /// <summary>
        /// Quantity and prices are decimal, so multiplying them keeps exact cents, e.g. 3 × 1.10
        /// gives 3.30 with no binary rounding.
        /// </summary>
        public decimal quantity { get; set; }
        public decimal basePricePerItem { get; set; }
        public decimal minPricePerItem { get; set; }
        public List<RequestedPromotion> appliedPromotions { get; set; }
    }

    /// <summary>
    /// Adds a status object and requestedPromotions to Line, while ReturnLine carries status as a
    /// plain string instead; both fit in Order.lines because that list is typed as Line.
    /// </summary>
    public class OrderLine : Line
    {
        public string type { get; set; }
        public Status status { get; set; }
        public List<RequestedPromotion> requestedPromotions { get; set; }
    }

    public class ReturnLine : Line
    {
        public string status { get; set; }
    }

    public class BalanceType
    {
        public Ids ids { get; set; }
    }

    public class BonusPoint
    {
        public decimal amount { get; set; }
        public BalanceType balanceType { get; set; }
    }

    public class BonusPointsInfo
    {
        public BalanceType balanceType { get; set; }
        /// <summary>
        /// The ToString override below returns only availableAmountForCurrentOrder, so
        /// spentAmountForCurrentOrder never appears in that text.
        /// </summary>
        public decimal availableAmountForCurrentOrder { get; set; }
        public decimal spentAmountForCurrentOrder { get; set; }
        // The payment processor prints it as the maximum amount to spend.
        public override string ToString() => availableAmountForCurrentOrder.ToString();
    }

    public class BonusPointsChange
    {
        public BalanceType balanceType { get; set; }
        public decimal earnedAmount { get; set; }
        public decimal spentAmount { get; set; }
    }

    public class Coupon
    {
        public Ids ids { get; set; }
        public string status { get; set; }
    }

    public class CouponInfo
    {
        public Coupon coupon { get; set; }
    }

    public class PlaceholderContent
    {
        public string message { get; set; }
    }

    public class Placeholder
    {
        public List<PlaceholderContent> content { get; set; }
    }

    public class Order
    {
        public Ids ids { get; set; }
        /// <summary>
        /// Typed as object, so any shape can be assigned and nothing here checks its structure.
        /// </summary>
        public object customFields { get; set; }
        public List<Line> lines { get; set; }
        public List<BonusPoint> bonusPoints { get; set; }
        public List<Coupon> coupons { get; set; }
        /// <summary>
        /// Nullable, so an order with no total set stays distinct from one totalling zero.
        /// </summary>
        public decimal? totalPrice { get; set; }
        public string processingStatus { get; set; }
        public List<CouponInfo> couponsInfo { get; set; }
        public List<Placeholder> placeholders { get; set; }
        /// <summary>
        /// Holds one entry per balance type, while totalBonusPointsInfo holds a single
        /// BonusPointsInfo of the same shape.
        /// </summary>
        public List<BonusPointsInfo> bonusPointsInfoPerBalanceType { get; set; }
        public List<BonusPointsChange> bonusPointsChanges { get; set; }
        public BonusPointsInfo totalBonusPointsInfo { get; set; }
    }

    public class PrechequeRequest
    {
        public Customer customer { get; set; }
        public Order order { get; set; }
        public string pointOfContact { get; set; }
    }

    public class PrechequeResponse : BaseResponse
    {
        public Order order { get; set; }
        public List<Balance> balances { get; set; }
    }

    public class ChangeStatusRequest
    {
        public Order order { get; set; }
        public string orderLinesStatus { get; set; }
    }

    public class SendProductRequest
    {
    }

    public class LoyaltyCheckinRequest
    {
        /// <summary>
        /// A Guid, so an unset orderId is Guid.Empty rather than null.
        /// </summary>
        public Guid orderId { get; set; }
        public string type { get; set; }
        public string identifier { get; set; }
    }
}
