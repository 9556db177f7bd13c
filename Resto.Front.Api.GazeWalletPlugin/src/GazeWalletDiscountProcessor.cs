namespace Resto.Front.Api.GazeWalletPlugin
{
    /// <summary>
    /// The second payment system: its payment type carries the wallet discount added from the
    /// payment screen. Like GazeWalletPaymentProcessor it cannot be added by hand and refuses returns.
    /// </summary>
    sealed class GazeWalletDiscountProcessor : GazeWalletPaymentProcessor
    {
        public override string PaymentSystemKey => "GazeWalletDiscount";

        public override string PaymentSystemName => "GazeWallet Скидка";
    }
}
