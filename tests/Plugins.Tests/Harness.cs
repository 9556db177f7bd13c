using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Plugins.Tests
{
    /// <summary>What every part's tests need: a fresh data-storage folder and a free loopback port.</summary>
    internal static class Harness
    {
        public static string NewDataFolder() => Path.Combine(Path.GetTempPath(), "plugins-tests", Guid.NewGuid().ToString("N"));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
