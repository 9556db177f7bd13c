/*
 * Keeps wallet clients bound to orders as a JSON file in the host's data-storage folder, loaded
 * lazily into a static list on first access. GetData and AddData work only on that in-memory list,
 * and nothing reaches disk until Save writes the whole list back. The file is reread whenever the
 * storage folder path changes, which drops any unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.GazeWalletPlugin
{
    /// <summary>
    /// Wallet clients bound to orders, kept as JSON in the host's data-storage folder.
    /// </summary>
    public static class Storage
    {
        private static string path;
        private static List<StorageData> data;

        private static List<StorageData> Data
        {
            get
            {
                string file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "GazeWallet.json");
                // The list is reloaded when nothing is loaded yet or when the computed file path
                // differs from the one last loaded.
                if (data == null || path != file)
                {
                    path = file;
                    data = File.Exists(file) ? JsonConvert.DeserializeObject<List<StorageData>>(File.ReadAllText(file)) : new List<StorageData>();
                }
                return data;
            }
        }

        public static StorageData GetData(Guid orderId)
        {
            return Data.FirstOrDefault(a => a.order_id == orderId);
        }

        public static void AddData(StorageData item)
        {
            // Removing first keeps at most one entry per order id, so adding for an order that
            // already has an entry replaces it.
            Data.RemoveAll(a => a.order_id == item.order_id);
            Data.Add(item);
        }

        public static void Save()
        {
            // Reading Data first sets path, so Save works even when it is the first call.
            List<StorageData> items = Data;
            File.WriteAllText(path, JsonConvert.SerializeObject(items));
        }
    }

    /// <summary>
    /// Newtonsoft writes these property names unchanged as the JSON keys in the file.
    /// </summary>
    public class StorageData
    {
        public Guid order_id { get; set; }
        public Client client { get; set; }
        /// <summary>
        /// Bonuses to spend on the order.
        /// </summary>
        public decimal sum { get; set; }
        public decimal discount_sum { get; set; }
    }

    public class Client
    {
        public string number { get; set; }
        /// <summary>
        /// BONUS, BONUS_DISCOUNT or DISCOUNT.
        /// </summary>
        public string type { get; set; }
        public string name { get; set; }
        public decimal bonuses { get; set; }
    }

    public class Product
    {
        public decimal count { get; set; }
        public string id { get; set; }
        public string title { get; set; }
        public decimal unit_cost { get; set; }
    }
}
