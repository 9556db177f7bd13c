/*
 * Keeps per-order records in an in-memory list that is loaded lazily from JSON files and guarded
 * by a single lock. Callers get live instances, and edits reach disk only through a Save overload.
 * RemoveData and RemoveAllData delete files at once. AddData and RemoveData can also push the
 * change to other terminals after the lock is released. Every call to FileName follows a read of
 * Datas, which sets folder first.
 */
using Newtonsoft.Json;
using Resto.Front.Api.MindBoxPlugin.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.MindBoxPlugin
{
    /// <summary>
    /// Stored with each record; GetData(State) selects records by exact match on this value.
    /// </summary>
    public enum State
    {
        New,
        Payment,
        Confirmed,
        Cancelled,
        OfflineConfirm,
        OfllineCheque
    }

    public class StorageData
    {
        public Guid orderId { get; set; }
        public Customer customer { get; set; }
        public List<Balance> balances { get; set; }
        public Guid client { get; set; }
        public bool authorized { get; set; }
        public string promocode { get; set; }
        public PrechequeResponse response { get; set; }
        public State state { get; set; }
        public string transaction { get; set; }
        public bool withdraw { get; set; }
        public decimal withdrawamount { get; set; }
    }

    /// <summary>
    /// Per-order data, one JSON file per order in the "MindBox" folder of the host's data storage.
    /// GetData hands out the same instance for an order until it is removed; Save writes it back.
    /// With sync set, an added or removed record is passed to the other terminals through the
    /// plugin's external operations "Sync" and "SyncDeleted".
    /// </summary>
    public static class Storage
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Storage));
        private static readonly object locker = new object();
        private static List<StorageData> datas;
        private static string folder;

        /// <summary>
        /// When the host's data directory path differs from the cached folder, the whole list is
        /// rebuilt from disk, replacing the previous list along with any records that were never
        /// saved.
        /// </summary>
        private static List<StorageData> Datas
        {
            get
            {
                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "MindBox");
                if (datas == null || folder != path)
                {
                    Directory.CreateDirectory(path);
                    // Each *.json file becomes one record, and the file name is not compared with
                    // the orderId inside it.
                    datas = Directory.GetFiles(path, "*.json").Select(f => JsonConvert.DeserializeObject<StorageData>(File.ReadAllText(f))).ToList();
                    folder = path;
                }
                return datas;
            }
        }

        public static StorageData GetData(Guid orderId)
        {
            // Returns the shared instance, so later callers see changes made to it even before
            // they are saved.
            lock (locker)
                return Datas.FirstOrDefault(x => x.orderId == orderId);
        }

        public static List<StorageData> GetData(State state)
        {
            lock (locker)
                return Datas.Where(x => x.state == state).ToList();
        }

        public static void AddData(StorageData data, bool sync = false)
        {
            // The record lives only in memory; no file is written until Save is called.
            lock (locker)
                Datas.Add(data);
            // Runs after the lock is released, so local readers are not held while other terminals
            // are called.
            if (sync)
            {
                Sync("Sync", JsonConvert.SerializeObject(data));
            }
        }

        public static void RemoveData(Guid orderId, bool sync = false)
        {
            lock (locker)
            {
                // Drops every record with this id, duplicates included; File.Delete does not throw
                // when the file is absent.
                Datas.RemoveAll(x => x.orderId == orderId);
                File.Delete(FileName(orderId));
            }
            if (sync)
            {
                Sync("SyncDeleted", orderId.ToString());
            }
        }

        public static void RemoveAllData()
        {
            lock (locker)
            {
                // Files are deleted before Clear because their names come from each record's
                // orderId.
                foreach (var data in Datas)
                {
                    File.Delete(FileName(data.orderId));
                }
                Datas.Clear();
            }
        }

        public static void Save()
        {
            lock (locker)
            {
                foreach (var data in Datas)
                {
                    // Overwrites each record's file, for example
                    // "<folder>/0f8fad5b-d9cb-469f-a165-70867728950e.json".
                    File.WriteAllText(FileName(data.orderId), JsonConvert.SerializeObject(data));
                }
            }
        }

        public static void Save(Guid orderId)
        {
            lock (locker)
            {
                var data = Datas.FirstOrDefault(x => x.orderId == orderId);
                // An id not in the list writes nothing.
                if (data != null)
                {
                    File.WriteAllText(FileName(orderId), JsonConvert.SerializeObject(data));
                }
            }
        }

        private static string FileName(Guid orderId) => Path.Combine(folder, orderId + ".json");

        private static void Sync(string operation, string value)
        {
            try
            {
                var host = PluginContext.Operations.GetHostTerminal();
                // Skips the host terminal; every other terminal receives the operation, addressed
                // by this class's namespace.
                foreach (var terminal in PluginContext.Operations.GetTerminals().Where(x => x.Id != host.Id))
                {
                    PluginContext.Operations.CallExternalOperation<string, string>(terminal, typeof(Storage).Namespace, operation, value);
                }
            }
            catch (Exception e)
            {
                // An exception on one terminal skips the remaining ones; it is logged and not
                // rethrown, so the caller carries on.
                _logger.Error($"Error on {operation}", e);
            }
        }
    }
}
