using System;

namespace Resto.Front.Api.VelreNex.Sql
{
    /// <summary>
    ///     Подарочная карта, которой оплачен заказ, и её остаток.
    /// </summary>
    public class GiftCards
    {
        public Guid OrderId { get; set; }
        public string GiftCard { get; set; }
        public decimal Sum { get; set; }
        public decimal? Balance { get; set; }
    }
}
