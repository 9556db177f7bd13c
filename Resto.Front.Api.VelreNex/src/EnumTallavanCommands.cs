/*
 * Names each service command, and its EnumMember value holds the relative request path. Each
 * member therefore stands for exactly one endpoint. Changing a value changes the path the command
 * is sent to, while renaming a member leaves the path as it is.
 */
using System.Runtime.Serialization;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    ///     Команды сервиса. EnumMember задаёт путь команды.
    /// </summary>
    public enum EnumTallavanCommands
    {
        /// <summary>
        /// The only path without the api/ prefix.
        /// </summary>
        [EnumMember(Value = "token")]
        AccessToken,
        [EnumMember(Value = "api/Location/Get")]
        ApiLocationGet,
        [EnumMember(Value = "api/Product/GetProductGroups")]
        ApiProductGetProductGroups,
        [EnumMember(Value = "api/Product/PostProductGroup")]
        ApiProductPostProductGroup,
        [EnumMember(Value = "api/Product/Post")]
        ApiProductPost,
        /// <summary>
        /// Used by MenuHelper to turn a mobile number into a customer ID.
        /// </summary>
        [EnumMember(Value = "api/Contact/GetContactIDsByMobile")]
        ApiContactGetContactIDsByMobile,
        [EnumMember(Value = "api/Loyalty/GetCustomerDetails")]
        ApiLoyaltyGetCustomerDetails,
        [EnumMember(Value = "api/Loyalty/GetBalance")]
        ApiLoyaltyGetBalance,
        /// <summary>
        /// Reserving points and cancelling a reservation form a pair: a reservation code from the
        /// first is what the second takes.
        /// </summary>
        [EnumMember(Value = "api/Loyalty/ReservePointsByAmount")]
        ApiLoyaltyReservePointsByAmount,
        [EnumMember(Value = "api/Loyalty/CancelReservePoints")]
        ApiLoyaltyCancelReservePoints,
        /// <summary>
        /// The next three commands are the voucher basket steps: redeem, then confirm or revert
        /// that redemption.
        /// </summary>
        [EnumMember(Value = "api/Basket/RedeemBenefit")]
        ApiBasketRedeemBenefit,
        [EnumMember(Value = "api/Basket/ConfirmRedeemBenefit")]
        ApiBasketConfirmRedeemBenefit,
        [EnumMember(Value = "api/Basket/RevertBenefitRedemption")]
        ApiBasketRevertBenefitRedemption,
        [EnumMember(Value = "api/Voucher/Get")]
        ApiVoucherGet,
        /// <summary>
        /// Get, withdraw and refund are the three gift card operations.
        /// </summary>
        [EnumMember(Value = "api/GiftCard/Get")]
        ApiGiftCardGet,
        [EnumMember(Value = "api/GiftCard/Withdraw")]
        ApiGiftCardWithdraw,
        [EnumMember(Value = "api/GiftCard/Refund")]
        ApiGiftCardRefund,
        /// <summary>
        /// Posts the transaction of a closed order.
        /// </summary>
        [EnumMember(Value = "api/Transaction/Post")]
        ApiTransactionPost
    }
}
