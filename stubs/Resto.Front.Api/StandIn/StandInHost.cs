// Stand-in of the host program: the driving side through which the example and the tests play the host and the cashier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Resto.Front.Api.StandIn
{
    public sealed class StandInHost : IDisposable, ILog, IOperationService, INotificationService, IIntegrationService
    {
        private readonly string dataStorageDirectory;

        public StandInHost(string dataStorageDirectory)
        {
            this.dataStorageDirectory = dataStorageDirectory;
            Directory.CreateDirectory(dataStorageDirectory);
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        /// <summary>What the host shows and writes: log lines, messages, popups, printed documents.</summary>
        public List<string> Output { get; } = new List<string>();

        public event Action<string> Shown;

        public IFrontPlugin Plugin { get; private set; }

        /// <summary>Constructs the plug-in class found in the assembly, as the host does.</summary>
        public IFrontPlugin Start(Assembly assembly)
        {
            var type = assembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Plugin = (IFrontPlugin)Activator.CreateInstance(type);
            return Plugin;
        }

        public void Dispose()
        {
            Plugin?.Dispose();
            Plugin = null;
        }

        internal void Show(string line)
        {
            lock (Output)
                Output.Add(line);
            Shown?.Invoke(line);
        }

        public string GetDataStorageDirectoryPath() => dataStorageDirectory;

        void ILog.Info(string message) => Show("log info: " + message);
        void ILog.Warn(string message) => Show("log warn: " + message);
        void ILog.Error(string message) => Show("log error: " + message);
    }
}
