/*
 * Holds the numeric codes for payment methods, order types, order channels, sale type and order
 * status. Every value is explicit and starts at 1, so none of them equals the default zero.
 */
namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    ///     Способы оплаты сервиса.
    /// </summary>
    public enum EnumPaymentMethods
    {
        Cash = 1,
        Card = 2,
        Points = 3,
        Voucher = 4,
        GiftCard = 5,
        Other = 6
    }

    /// <summary>
    ///     Типы заказов сервиса.
    /// </summary>
    public enum EnumOrderTypes
    {
        InStore = 1,
        TakeAway = 2,
        Delivery = 3
    }

    public enum EnumOrderChannels
    {
        InStore = 1
    }

    public enum EnumSaleTypes
    {
        Sale = 1
    }

    public enum EnumOrderStatus
    {
        Completed = 1
    }
}
