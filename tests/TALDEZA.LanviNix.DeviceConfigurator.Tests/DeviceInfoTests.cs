using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TALDEZA.LanviNix.Discovery;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    [Collection("Devices")]
    public class DeviceInfoTests
    {
        private readonly DevicesFixture _Devices;

        public DeviceInfoTests(DevicesFixture devices)
        {
            _Devices = devices;
        }

        private DeviceInfo Info(string id)
        {
            var device = _Devices.StandIn[id];
            return new DeviceInfo
            {
                Id = id,
                Name = device.HostName,
                Ips = new List<string> { device.Ip },
                DeviceType = device.Type == "Core" ? DeviceType.Core : device.Type == "IOFrame" ? DeviceType.IOFrame : DeviceType.TSC80G2,
                PartNumber = device.PartNumber,
                WebConfigurationAddress = device.WebConfigurationAddress,
            };
        }

        [Fact]
        public async Task GetAsksForThePasswordThenLoadsWithIt()
        {
            // Without a password the first Get only flags the password as required and reads no
            // hardware id; the same object then retries with the password set.
            var info = Info("core-110f");
            await info.Get();
            Assert.True(info.IsPasswordRequired);
            Assert.Null(info.HardwareId);

            info.Password = "letmein";
            await info.Get();
            Assert.False(info.IsPasswordRequired);
            Assert.Null(info.ErrorMessage);
            Assert.Equal("core-110f", info.NetworkConfig.HostName);
            Assert.Equal(new[] { "LAN A", "LAN B" }, info.NetworkConfig.Interfaces.Select(i => i.Name));
            Assert.Equal("0x5A3C19E7B2D4", info.HardwareId);
            Assert.Equal("Scripting = 1, PlayerChannels = 32", info.Features);
        }

        [Fact]
        public async Task SendReachesTheDeviceAndOnlyAChangedOperationModeIsSent()
        {
            // Covers both sides of the operation-mode rule: a changed mode is sent and marked
            // dirty, while an unchanged one is not sent and so cannot overwrite a mode changed on
            // the device in between.
            var info = Info("core-510i");
            await info.Get();
            Assert.Equal("normal", info.OperationMode.Value);
            var lanB = info.NetworkConfig.Interfaces.Single(i => i.Name == "LAN B");
            info.NetworkConfig.HostName = "core-510i-b";
            lanB.StaticAddress = "127.1.0.33";
            info.OperationMode = info.AllOperationModes.Single(m => m.Value == "peripheral");
            Assert.True(info.IsOperationModeDirty);
            await info.Send();
            Assert.Null(info.ErrorMessage);
            Assert.Equal("peripheral", _Devices.StandIn["core-510i"].OperationMode);

            // A fresh DeviceInfo proves the values came back from the device and were not just
            // kept in memory, and that a mode read by Get is not dirty.
            var again = Info("core-510i");
            await again.Get();
            Assert.Equal("core-510i-b", again.NetworkConfig.HostName);
            Assert.Equal("127.1.0.33", again.NetworkConfig.Interfaces.Single(i => i.Name == "LAN B").StaticAddress);
            Assert.Equal("peripheral", again.OperationMode.Value);
            Assert.False(again.IsOperationModeDirty);
            var status = await DeviceStatus.GetDeviceStatus(again.CommMethod);
            Assert.Equal("core-510i-b", status.Name);
            Assert.Contains(status.Interfaces, i => i.Name == "LAN B" && i.Address == "127.1.0.33");

            // The mode changes on the device; a Send with the mode unchanged here leaves it.
            var setMode = again.CommMethod.UriBuilder("cgi-bin/operation_mode");
            setMode.Query = "mode=normal";
            // A plain GET to the device changes its mode behind this DeviceInfo's back, so the
            // following Send must leave the mode at normal.
            new WebClient().DownloadString(setMode.Uri);
            again.NetworkConfig.HostName = "core-510i";
            again.NetworkConfig.Interfaces.Single(i => i.Name == "LAN B").StaticAddress = "127.1.0.3";
            await again.Send();
            Assert.Null(again.ErrorMessage);
            Assert.Equal("core-510i", _Devices.StandIn["core-510i"].HostName);
            Assert.Equal("normal", _Devices.StandIn["core-510i"].OperationMode);
        }

        [Fact]
        public async Task ToggleIdFlipsTheIdentifyMode()
        {
            foreach (var id in new[] { "ioframe-1", "tsc-80-g2" })
            {
                var info = Info(id);
                // Sets the communication method and status directly instead of calling Get, so
                // ToggleId works from a status read just before it.
                info.CommMethod = new CommunicationMethod(_Devices.StandIn[id].Ip, 80, false);
                info.Status = await DeviceStatus.GetDeviceStatus(info.CommMethod);
                Assert.False(info.Status.IsId);

                await info.ToggleId();
                Assert.True(info.Status.IsId);
                Assert.True(_Devices.StandIn[id].IdMode);
                Assert.True((await DeviceStatus.GetDeviceStatus(info.CommMethod)).IsId);

                await info.ToggleId();
                Assert.False(_Devices.StandIn[id].IdMode);
            }
        }
    }
}
