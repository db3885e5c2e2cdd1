/*
 * Checks Keys.ParseFeatureKey on well-formed and malformed feature keys.
 */
using TALDEZA.LanviNixComponents;
using Xunit;

namespace TALDEZA.LanviNix.DeviceConfigurator.Tests
{
    public class KeysTests
    {
        [Fact]
        public void ReadsAWellFormedKeyAndRefusesAMalformedOne()
        {
            // The hardware part comes back upper-cased, and a key with no count, like the
            // Scripting one, gives a count of 0. A key missing its last part fails and leaves
            // hardware empty; a null key fails too.
            Assert.True(Keys.ParseFeatureKey("5a3c19e7-PlayerChannels-Add-32-K7Q2M9X4P1R8T6V3", out var hardware, out var type, out var action, out var count));
            Assert.Equal(("5A3C19E7", "PlayerChannels", "Add", 32u), (hardware, type, action, count));

            Assert.True(Keys.ParseFeatureKey("5A3C19E7-Scripting-Enable-K7Q2M9X4P1R8T6V3", out _, out type, out action, out count));
            Assert.Equal(("Scripting", "Enable", 0u), (type, action, count));

            Assert.False(Keys.ParseFeatureKey("5A3C19E7-PlayerChannels-Add-32", out hardware, out _, out _, out _));
            Assert.Equal("", hardware);
            Assert.False(Keys.ParseFeatureKey(null, out _, out _, out _, out _));
        }
    }
}
