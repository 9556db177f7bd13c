using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex.Sql
{
    /// <summary>
    ///     Ваучер заказа. RedemptionID пуст, пока ваучер не погашен в сервисе.
    /// </summary>
    public class Vouchers
    {
        public Guid OrderId { get; set; }
        public string Voucher { get; set; }
        public decimal VoucherSum { get; set; }
        public string RedemptionID { get; set; }

        /// <summary>
        ///     Гость заказа; заполняется при чтении из хранилища.
        /// </summary>
        [JsonIgnore]
        public Clients Clients { get; set; }
    }
}
