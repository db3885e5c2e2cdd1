/*
 * Calls TimeSettings.Get against two local device addresses and checks the result: the first must
 * give its clock, zone, NTP state, servers and a zone list, and the second must give a fixed list
 * of four US zones.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TALDEZA.LanviNix.Discovery;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    /// <summary>
    /// xUnit does not run tests from the same collection in parallel.
    /// </summary>
    [Collection("Devices")]
    public class TimeSettingsTests
    {
        [Fact]
        public async Task GetReadsTheClockNtpAndZonesOrFallsBackToTheBuiltInZones()
        {
            var settings = await TimeSettings.Get(new CommunicationMethod("127.0.0.4", 80, false), null);
            // The read clock must be within one minute either way of local time.
            Assert.InRange(settings.CurrentDate, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal("America/Chicago", settings.TimeZone);
            Assert.True(settings.IsNtpEnabled);
            Assert.Equal(new[] { "127.0.0.1" }, settings.NtpServers);
            Assert.Equal(new[] { "America/Chicago", "Europe/Berlin", "Asia/Tokyo" }, settings.AvailableTimeZones.Select(z => z.Zone));
            // A zone without a country name shows its country code.
            Assert.Equal("JP", settings.AvailableTimeZones[2].Country);

            // This call passes an empty string where the first passed null.
            var fallback = await TimeSettings.Get(new CommunicationMethod("127.0.0.3", 80, false), "");
            Assert.Equal(new[] { "America/New_York", "America/Chicago", "America/Denver", "America/Los_Angeles" }, fallback.AvailableTimeZones.Select(z => z.Zone));
        }
    }
}
