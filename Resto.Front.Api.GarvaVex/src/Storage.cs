using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.GarvaVex.Helpers;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Loyalty data per order, kept as JSON in the host's data-storage folder. Save writes the
    /// whole list; the setters and RemoveData write it at once.
    /// </summary>
    public static class Storage
    {
        private static string path;
        private static List<CloudData> data;
        private static readonly object _lock = new object();

        private static List<CloudData> Data
        {
            get
            {
                lock (_lock)
                {
                    string file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "GarvaVex.json");
                    if (data == null || path != file)
                    {
                        path = file;
                        data = (File.Exists(file) ? JsonConvert.DeserializeObject<List<CloudData>>(File.ReadAllText(file)) : null) ?? new List<CloudData>();
                    }
                    return data;
                }
            }
        }

        public static CloudData GetData(Guid orderId)
        {
            return Data.FirstOrDefault(a => a.orderId == orderId);
        }

        public static void AddData(CloudData item)
        {
            Data.Add(item);
        }

        public static void RemoveData(Guid orderId)
        {
            Data.RemoveAll(a => a.orderId == orderId);
            Save();
        }

        public static void Save()
        {
            List<CloudData> items = Data;
            lock (_lock)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(items));
            }
        }

        /// <summary>
        /// Writes the order's changed data to the file; an unknown order writes nothing.
        /// </summary>
        public static void Sync(Guid orderId)
        {
            if (GetData(orderId) != null)
                Save();
        }

        public static void SetProcessed(Guid orderId, bool processed)
        {
            var item = GetData(orderId);
            if (item == null) return;
            item.processed = processed;
            Save();
        }

        public static void SetProcessed(Guid orderId, bool processed, List<Row> rows)
        {
            var item = GetData(orderId);
            if (item == null) return;
            item.rows = rows;
            item.processed = processed;
            Save();
        }

        public static void SetPurchase(Guid orderId, PurchaseResponse purchase, string promocode, int bonus)
        {
            var item = GetData(orderId);
            if (item == null) return;
            item.purchase = purchase;
            item.promocode = promocode;
            item.bonus = bonus;
            Save();
        }

        /// <summary>
        /// Recalculates the order with the bonus and promocode the guest asked for and returns the
        /// refusal text, or null when the calculation was stored. A refusal puts the order's data
        /// as it was before the attempt back in the file.
        /// </summary>
        public static string Recalculate(Guid orderId, CloudData data, int bonus, string promocode)
        {
            var before = (data.bonus, data.promocode);
            data.bonus = bonus;
            data.promocode = promocode;
            var purchase = TorvazaHelper.SendPurchase(PluginContext.Operations.GetOrderById(orderId), data.client, data)?.purchase;
            string error = purchase == null ? "Сервис недоступен"
                : purchase.errorCode != null ? purchase.hint ?? purchase.description ?? "Расчет отклонен"
                : !string.IsNullOrEmpty(promocode) && purchase.calculationResult?.promocode?.applied == false ? purchase.calculationResult.promocode.error?.description ?? "Промокод не применен"
                : null;
            if (error == null)
            {
                SetPurchase(orderId, purchase, promocode, bonus);
                return null;
            }
            (data.bonus, data.promocode) = before;
            Data.RemoveAll(a => a.orderId == orderId);
            AddData(data);
            Save();
            return error;
        }

        public static void SetPaid(Guid orderId)
        {
            var item = GetData(orderId);
            if (item == null) return;
            item.paid = true;
            Save();
        }
    }
}
