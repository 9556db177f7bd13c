using System;
using System.IO;
using Resto.Front.Api;
using Resto.Front.Api.StandIn;
using Xunit;

namespace Plugins.Tests.StandIn
{
    public class StandInHostTests
    {
        [Fact]
        public void PluginContextPointsAtTheHost()
        {
            using (var host = new StandInHost(Harness.NewDataFolder()))
            {
                PluginContext.Log.Info("hello");
                Assert.Contains("log info: hello", host.Output);
            }
        }
    }
}
