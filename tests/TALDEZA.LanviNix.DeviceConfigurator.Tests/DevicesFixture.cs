using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TALDEZA.LanviNix.Devices;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    /// <summary>
    /// Starts the stand-in devices in-process, with both discovery endpoints on 127.0.0.1.
    /// </summary>
    public class DevicesFixture : IDisposable
    {
        public DevicesFixture()
        {
            Environment.SetEnvironmentVariable("LANVINIX_DNSSD_ENDPOINT", "127.0.0.1:5353");
            Environment.SetEnvironmentVariable("LANVINIX_WSDISCOVERY_ENDPOINT", "127.0.0.1:3702");
            StandIn = StandIn.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml"));
            StandIn.Start();
        }

        public StandIn StandIn { get; }

        public void Dispose()
        {
            StandIn.Stop();
        }

        /// <summary>
        /// Checks the condition before each 100 ms pause, so a condition that already holds returns
        /// at once. With the default 20 seconds it checks about 200 times, and the Assert then
        /// fails the test with "timed out".
        /// </summary>
        public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
            }
        }
    }

    [CollectionDefinition("Devices")]
    public class DevicesCollection : ICollectionFixture<DevicesFixture>
    {
    }
}
