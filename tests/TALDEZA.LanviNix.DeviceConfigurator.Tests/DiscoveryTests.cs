using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TALDEZA.LanviNix.Discovery;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    [Collection("Devices")]
    public class DiscoveryTests
    {
        private readonly DevicesFixture _Devices;

        public DiscoveryTests(DevicesFixture devices)
        {
            _Devices = devices;
        }

        /// <summary>
        /// Returns null when no current service has that id, which the waits below use as "not yet
        /// found" or "gone".
        /// </summary>
        private static Service Find(string id)
        {
            return ServiceBrowser.Singleton.CurrentServices.FirstOrDefault(s => s.Id == id);
        }

        [Fact]
        public async Task TheBrowserAddsTheDevicesAndRemovesOneThatStops()
        {
            // A ConcurrentQueue lets the handler keep adding changes while the test enumerates the
            // ones recorded so far.
            var changes = new ConcurrentQueue<ServiceChangeEventArgs>();
            ServiceBrowser.ServiceChangedHandler handler = (s, e) => changes.Enqueue(e);
            ServiceBrowser.Singleton.ServiceChanged += handler;
            ServiceBrowser.Singleton.PeripheralDiscoveryCountIncrement();
            try
            {
                // Cameras are left out here; WSDiscoveryAddsTheCamera checks them through
                // WS-Discovery.
                var devices = _Devices.StandIn.Devices.Where(d => !d.IsCamera).ToList();
                await DevicesFixture.WaitUntil(() => devices.All(d => Find(d.Id) != null));
                foreach (var device in devices)
                {
                    var service = Find(device.Id);
                    Assert.Equal(device.HostName, service.HostName);
                    Assert.Equal(new[] { device.Ip }, service.Ips);
                    Assert.Equal(device.Type, service.DeviceType.ToString());
                    Assert.Equal(device.PartNumber, service.GetTextRecord("part_number"));
                    Assert.Equal(device.WebConfigurationAddress == "" ? null : device.WebConfigurationAddress, service.GetTextRecord("web_cfg_url"));
                }

                var bridge = _Devices.StandIn["usb-bridge"];
                bridge.Stop();
                try
                {
                    await DevicesFixture.WaitUntil(() => Find("usb-bridge") == null);
                    Assert.Contains(changes, e => e.Change == ServiceChangeEventArgs.Changes.Remove && e.Service.Id == "usb-bridge");
                }
                finally
                {
                    // Restarted in finally and awaited below, so later tests again find every
                    // device.
                    bridge.Start();
                }
                await DevicesFixture.WaitUntil(() => Find("usb-bridge") != null);

                // A device renamed through its network settings leaves under the old name and comes back under the new.
                var info = new DeviceInfo { Id = "ioframe-1", Ips = new List<string> { "127.0.0.4" }, DeviceType = DeviceType.IOFrame };
                await info.Get();
                info.NetworkConfig.HostName = "ioframe-1b";
                await info.Send();
                try
                {
                    await DevicesFixture.WaitUntil(() => Find("ioframe-1").HostName == "ioframe-1b");
                    var renamed = changes.Where(e => e.Service.Id == "ioframe-1").Select(e => e.Change + " " + e.Service.HostName).ToList();
                    // Only the last two changes for ioframe-1 are checked, because the queue also
                    // holds its first Add from discovery. For example, [Add ioframe-1, Remove
                    // ioframe-1, Add ioframe-1b] skips one and leaves the expected pair.
                    Assert.Equal(new[] { "Remove ioframe-1", "Add ioframe-1b" }, renamed.Skip(renamed.Count - 2));
                }
                finally
                {
                    // Renames the device back even if the asserts failed, then waits until
                    // discovery shows the old name again.
                    info.NetworkConfig.HostName = "ioframe-1";
                    await info.Send();
                }
                await DevicesFixture.WaitUntil(() => Find("ioframe-1").HostName == "ioframe-1");
            }
            finally
            {
                ServiceBrowser.Singleton.PeripheralDiscoveryCountDecrement();
                ServiceBrowser.Singleton.ServiceChanged -= handler;
            }
        }

        [Fact]
        public async Task WSDiscoveryAddsTheCamera()
        {
            var camera = _Devices.StandIn.Devices.Single(d => d.IsCamera);
            ServiceBrowser.Singleton.StartWSDiscovery();
            try
            {
                await DevicesFixture.WaitUntil(() => Find(camera.Id) != null);
                var service = Find(camera.Id);
                Assert.Equal(Discovery.DeviceType.NetworkedCamera, service.DeviceType);
                Assert.Equal("cam-1", service.HostName);
                Assert.Equal(new[] { "127.0.0.8" }, service.Ips);
                Assert.Equal("NC-110", service.GetTextRecord("part_number"));
            }
            finally
            {
                ServiceBrowser.Singleton.StopWSDiscovery();
            }
        }

        [Fact]
        public async Task TheBestMethodIsTheFirstAddressThatAnswers()
        {
            var best = await Util.BestCommunicationMethodAsync(new List<string> { "127.0.0.99", "127.0.0.4" }, true);
            Assert.True(best.IsValid);
            Assert.Equal("http://127.0.0.4/cgi-bin/status_xml", best.MakeUri("/cgi-bin/status_xml").ToString());

            Assert.False((await Util.BestCommunicationMethodAsync(new List<string> { "127.0.0.99" }, true)).IsValid);
        }
    }
}
