using System.Text.RegularExpressions;

namespace TALDEZA.LanviNixComponents
{
    /// <summary>
    /// Reads a typed feature key: HARDWARE-TYPE-ACTION[-COUNT]-SIGNATURE, where HARDWARE is the
    /// first eight hex digits of the device's hardware id, TYPE the feature, ACTION a word, COUNT a
    /// number and SIGNATURE sixteen or more letters and digits, e.g.
    /// "5A3C19E7-PlayerChannels-Add-32-K7Q2M9X4P1R8T6V3". Only the form is read here: the signature
    /// is not checked, and the device decides whether it takes the key.
    /// </summary>
    public static class Keys
    {
        private static readonly Regex FeatureKey = new Regex(
            @"^\s*(?<hardware>[0-9A-Fa-f]{8})-(?<type>[A-Za-z][A-Za-z0-9]*)-(?<action>[A-Za-z]+)(-(?<count>[0-9]{1,9}))?-[0-9A-Za-z]{16,}\s*$");

        /// <summary>
        /// False for a malformed key, which leaves every part empty; the hardware prefix comes back
        /// in upper case, and count is 0 when the key has none.
        /// </summary>
        public static bool ParseFeatureKey(string key, out string hardware, out string type, out string action, out uint count)
        {
            var match = FeatureKey.Match(key ?? "");
            hardware = match.Success ? match.Groups["hardware"].Value.ToUpperInvariant() : "";
            type = match.Groups["type"].Value;
            action = match.Groups["action"].Value;
            count = match.Groups["count"].Success ? uint.Parse(match.Groups["count"].Value) : 0;
            return match.Success;
        }
    }
}
