using System;

namespace Resto.Front.Api.VelreNex.Sql
{
    /// <summary>
    ///     Неотправленная транзакция (JSON в UTF-8) и время постановки в очередь.
    /// </summary>
    public class QueueItem
    {
        public byte[] Data { get; set; }
        public DateTime DateTime { get; set; }
    }
}
