using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex.Sql
{
    /// <summary>
    ///     Очередь неотправленных транзакций. Хранится файлом JSON в папке данных плагина.
    /// </summary>
    public class QueueContext
    {
        private string path;

        public List<QueueItem> Queue { get; set; } = new List<QueueItem>();

        public static void CreateDB()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Queue.json");
            var context = File.Exists(path) ? JsonConvert.DeserializeObject<QueueContext>(File.ReadAllText(path)) : new QueueContext();
            context.path = path;
            PluginHelpers.QueueStorage = context;
        }

        private void SaveChanges()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }

        public bool OperationsExist()
        {
            lock (this)
                return Queue.Any();
        }

        public List<QueueItem> GetQueue()
        {
            lock (this)
                return Queue.ToList();
        }

        public void AddToQueue(byte[] data)
        {
            lock (this)
            {
                Queue.Add(new QueueItem { Data = data, DateTime = DateTime.Now });
                SaveChanges();
            }
        }

        public void DeleteFromQueue(QueueItem item)
        {
            lock (this)
            {
                Queue.Remove(item);
                SaveChanges();
            }
        }
    }
}
