using System;

namespace Resto.Front.Api.VelreNex.Sql
{
    /// <summary>
    ///     Гость, отмеченный в заказе.
    /// </summary>
    public class Clients
    {
        public Guid OrderId { get; set; }
        public long CustomerId { get; set; }
        public string Name { get; set; }
        public decimal Points { get; set; }
        public long? PointsReservationCode { get; set; }
    }
}
