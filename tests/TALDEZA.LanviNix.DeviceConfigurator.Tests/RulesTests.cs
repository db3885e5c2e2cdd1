/*
 * Unit tests for NetworkConfiguration and DeviceStatus that need no device: the messages of the
 * host-name rule, which edits set the name and network dirty flags, which elements the XML writer
 * keeps, and how status XML is read. Load parses the Configuration sample from memory each time,
 * so every step starts from clean flags.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// LAN A is in auto mode but still carries an address and netmask. LAN B is static with one
        /// route, whose gateway is the nested route element.
        /// </summary>
        private const string Configuration = "<network_configuration><hostname>core-1</hostname><enable_dns>true</enable_dns><primary_dns>127.0.0.53</primary_dns>" +
            "<interface><name>LAN A</name><mode>auto</mode><address>127.1.0.9</address><netmask>255.255.0.0</netmask></interface>" +
            "<interface><name>LAN B</name><mode>static</mode><address>127.1.0.2</address><netmask>255.255.0.0</netmask>" +
            "<route><address>127.2.0.0</address><netmask>255.255.0.0</netmask><route>127.1.0.1</route></route></interface></network_configuration>";

        private static NetworkConfiguration Load()
        {
            return NetworkConfiguration.FromStream(new MemoryStream(Encoding.UTF8.GetBytes(Configuration)), new DeviceInfo());
        }

        [Fact]
        public void HostNamesAreValidated()
        {
            var config = new NetworkConfiguration();
            // Select is lazy, so each name is assigned and its message read only when Assert.Equal
            // enumerates. Each message therefore belongs to its own name; for example, 64 letters
            // gives the "less than 63 characters" message.
            var messages = new[] { "core-1", "", new string('a', 64), "-core", "core-", "core_1" }.Select(name =>
            {
                config.HostName = name;
                return config["HostName"];
            });
            Assert.Equal(new[] { null, "Name cannot be empty", "Name must be less than 63 characters", "Name cannot start with '-'",
                "Name cannot end with '-'", "Name can only contain a-z, 0-9 and the hyphen" }, messages);
        }

        [Fact]
        public void EditsMarkTheConfigurationDirty()
        {
            var config = Load();
            Assert.False(config.IsNameDirty || config.IsNetDirty);

            // Addresses and MAC addresses reported by the device are not settings, so changing
            // them sets neither flag.
            config.Interfaces[0].DynamicAddress = "127.0.0.9";
            config.Interfaces[0].MacAddress = "00:60:74:00:00:01";
            Assert.False(config.IsNameDirty || config.IsNetDirty);

            // Name and network changes are tracked apart: a new host name sets only IsNameDirty,
            // and a DNS change sets only IsNetDirty.
            config.HostName = "core-2";
            Assert.True(config.IsNameDirty);
            Assert.False(config.IsNetDirty);

            config = Load();
            config.PrimaryDns = "127.0.0.54";
            Assert.True(config.IsNetDirty);
            Assert.False(config.IsNameDirty);

            config = Load();
            config.Interfaces[1].Routes[0].Gateway = "127.1.0.254";
            Assert.True(config.IsNetDirty);

            config = Load();
            config.Interfaces[1].Routes.Add(new NetworkStaticRoute());
            Assert.True(config.IsNetDirty);

            // A route replaced by index or cleared away no longer counts; the one put in its place does.
            config = Load();
            var routes = config.Interfaces[1].Routes;
            var replaced = routes[0];
            routes[0] = new NetworkStaticRoute();
            // The flag is cleared by hand so that only the next edit decides it. An edit to the
            // detached route must no longer count, while an edit to the route now at that index
            // must.
            config.IsNetDirty = false;
            replaced.Gateway = "127.1.0.254";
            Assert.False(config.IsNetDirty);
            routes[0].Gateway = "127.1.0.254";
            Assert.True(config.IsNetDirty);
            var cleared = routes[0];
            routes.Clear();
            config.IsNetDirty = false;
            cleared.Gateway = "127.1.0.1";
            Assert.False(config.IsNetDirty);
        }

        [Fact]
        public void ToStreamWritesStaticAddressesOnlyInStaticMode()
        {
            var ms = new MemoryStream();
            // Written from the sample, LAN A in auto mode loses its address and netmask. LAN B
            // keeps them, gets no default_route element, and writes its gateway as the nested
            // route/route.
            Load().ToStream(ms);
            var doc = new XmlDocument();
            doc.Load(new MemoryStream(ms.ToArray()));
            var lanA = doc.SelectSingleNode("network_configuration/interface[name='LAN A']");
            var lanB = doc.SelectSingleNode("network_configuration/interface[name='LAN B']");
            Assert.Equal("auto", lanA["mode"].InnerText);
            Assert.Null(lanA["address"]);
            Assert.Null(lanA["netmask"]);
            Assert.Equal("127.1.0.2", lanB["address"].InnerText);
            Assert.Equal("255.255.0.0", lanB["netmask"].InnerText);
            Assert.Null(lanB["default_route"]);
            Assert.Equal("127.1.0.1", lanB.SelectSingleNode("route/route").InnerText);

            // A value that XML cannot hold fails the write instead of leaving a partial document.
            var config = Load();
            config.HostName = "core\u0001";
            Assert.ThrowsAny<System.ArgumentException>(() => config.ToStream(new MemoryStream()));
        }

        [Fact]
        public void StatusOfAnIdleDeviceHasNoDesignAndNoIdModeReadsAsUnknown()
        {
            // state_code 0 reads as Idle with an empty design name, even though pretty_name is
            // present. A status with no id_mode element leaves IsId null, not false.
            var status = DeviceStatus.FromStream(new MemoryStream(Encoding.UTF8.GetBytes(
                "<status><device_name>io-1</device_name><design><pretty_name>Main</pretty_name><state_code>0</state_code><state_pretty>Idle</state_pretty></design></status>")));
            Assert.Equal("io-1", status.Name);
            Assert.Equal("", status.DesignName);
            Assert.Equal(EngineState.Idle, status.EngineState);
            Assert.Null(status.IsId);

            // state_code 2 reads as Run with the design's pretty name, and id_mode "on" reads as
            // true.
            status = DeviceStatus.FromStream(new MemoryStream(Encoding.UTF8.GetBytes(
                "<status><id_mode>on</id_mode><design><pretty_name>Main</pretty_name><state_code>2</state_code><state_pretty>Running</state_pretty></design></status>")));
            Assert.Equal("Main", status.DesignName);
            Assert.Equal(EngineState.Run, status.EngineState);
            Assert.True(status.IsId);
        }
    }
}
