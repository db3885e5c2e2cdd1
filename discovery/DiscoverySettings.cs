using System;
using System.Net;

namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// Where discovery messages go. Each endpoint is read from an environment variable as
    /// address:port and defaults to the protocol's standard multicast group.
    /// </summary>
    internal static class DiscoverySettings
    {
        public static IPEndPoint DnsSdEndpoint => Read("LANVINIX_DNSSD_ENDPOINT", "224.0.0.251:5353");

        public static IPEndPoint WSDiscoveryEndpoint => Read("LANVINIX_WSDISCOVERY_ENDPOINT", "239.255.255.250:3702");

        private static IPEndPoint Read(string variable, string standard)
        {
            var text = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(text))
            {
                text = standard;
            }
            var colon = text.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(text.Substring(0, colon)), int.Parse(text.Substring(colon + 1)));
        }
    }
}
