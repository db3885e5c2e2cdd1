using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TALDEZA.LanviNix.Discovery;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    [Collection("Devices")]
    public class DeviceListTests
    {
        private readonly DevicesFixture _Devices;

        public DeviceListTests(DevicesFixture devices)
        {
            _Devices = devices;
        }

        [Fact]
        public async Task TheBrowserListsAndPollsTheDevices()
        {
            // Mono's Dispatcher runs queued work but not BeginInvoke(Delegate, params object[]), so
            // the list is started once discovery knows every device, and filled from CurrentServices.
            ServiceBrowser.Singleton.PeripheralDiscoveryCountIncrement();
            ServiceBrowser.Singleton.StartWSDiscovery();
            Dispatcher dispatcher = null;
            // Dispatcher.Run blocks this thread until ExitAllFrames. The thread is a background
            // thread, so a failed cleanup cannot keep the test process alive. dispatcher is set on
            // that thread, so the wait below also waits for it to be non-null.
            var thread = new Thread(() => { dispatcher = Dispatcher.CurrentDispatcher; Dispatcher.Run(); }) { IsBackground = true };
            thread.Start();
            NetworkBrowser browser = null;
            try
            {
                await DevicesFixture.WaitUntil(() => dispatcher != null && ServiceBrowser.Singleton.CurrentServices.Count() == _Devices.StandIn.Devices.Count);
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { browser = new NetworkBrowser(dispatcher); browser.Start(); }));
                await DevicesFixture.WaitUntil(() => browser != null && browser.Devices.Count == _Devices.StandIn.Devices.Count);
                Func<string, DeviceInfo> device = id => browser.Devices.Single(d => d.Id == id);

                Assert.Equal("Cores", device("core-510i").DeviceCategory);
                Assert.Equal("Core 510i", device("core-510i").PrettyModel);
                Assert.Equal("I/O Devices", device("ioframe-1").DeviceCategory);
                Assert.Equal("I/O-Frame", device("ioframe-1").PrettyModel);
                Assert.Equal("Touch Screen Controllers", device("tsc-80-g2").DeviceCategory);
                Assert.Equal("Cameras", device(_Devices.StandIn.Devices.Single(d => d.IsCamera).Id).DeviceCategory);

                // Listing comes before polling, so status, Ok state and the I/O frame's cards are
                // awaited separately before they are checked.
                await DevicesFixture.WaitUntil(() => browser.Devices.All(d => d.State == State.Ok && d.Status != null) && device("ioframe-1").Cards != null);
                Assert.Equal(new[] { "Slot 1", "Slot 2", "Slot 3" }, device("ioframe-1").Cards.Select(c => c.Name));
                Assert.Equal("AES3", device("ioframe-1").Cards[2].Type);
                Assert.Equal("core-510i", device("core-510i").Status.Name);

                var ioFrame = _Devices.StandIn["ioframe-1"];
                // With the I/O frame stopped, polling must move it to Error within 30 seconds,
                // with the no-content message naming its address. It is restarted in finally so
                // the other tests find it running.
                ioFrame.Stop();
                try
                {
                    await DevicesFixture.WaitUntil(() => device("ioframe-1").State == State.Error, 30);
                    Assert.Equal(device("ioframe-1").NoContentMessage, device("ioframe-1").ErrorString);
                    Assert.Contains("127.0.0.4", device("ioframe-1").ErrorString);
                }
                finally
                {
                    ioFrame.Start();
                }

                // A Stop that comes while a pass is polling keeps polling stopped once the pass ends.
                var stopped = new TaskCompletionSource<bool>();
                // The handler stops the browser from the dispatcher as soon as the first device's
                // status changes, which is during a polling pass.
                browser.Devices[0].PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "Status")
                        dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { browser.Stop(); stopped.TrySetResult(true); }));
                };
                await DevicesFixture.WaitUntil(() => stopped.Task.IsCompleted);
                // The first delay lets the interrupted pass finish. The snapshot is then compared
                // with the statuses 5.5 seconds later; any new poll would have replaced a status
                // and failed the comparison.
                await Task.Delay(1500);
                var statuses = browser.Devices.Select(d => d.Status).ToList();
                await Task.Delay(5500);
                Assert.True(statuses.SequenceEqual(browser.Devices.Select(d => d.Status)), "polled after Stop");
            }
            finally
            {
                // Posted to the dispatcher so Stop runs on the browser's own thread; ExitAllFrames
                // then lets Dispatcher.Run return and the thread end.
                dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => { browser?.Stop(); Dispatcher.ExitAllFrames(); }));
                ServiceBrowser.Singleton.PeripheralDiscoveryCountDecrement();
                ServiceBrowser.Singleton.StopWSDiscovery();
            }
        }
    }
}
