/*
 * Builds the WS-Discovery Probe that the browser sends, and turns ProbeMatches replies into
 * Service objects. Probe is a fixed SOAP envelope with a fresh message id. ReadProbeMatches reads
 * each match's endpoint address, transport addresses and scopes through XPath, with namespace
 * prefixes bound to the constants below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// WS-Discovery (2005/04) over SOAP 1.2: the Probe for network video transmitters and the
    /// reading of ProbeMatches into services of type NetworkedCamera.
    /// </summary>
    internal static class WSDiscoveryMessages
    {
        public const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        public const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        public const string Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        /// <summary>
        /// Only scopes under this prefix are read; the part after it has the form category/value.
        /// </summary>
        private const string Scope = "onvif://www.onvif.org/";

        public static byte[] Probe()
        {
            // A new GUID per call gives each probe its own MessageID; the Types element asks only
            // for network video transmitters.
            return Encoding.UTF8.GetBytes(
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"{Soap}\" xmlns:a=\"{Addressing}\" xmlns:d=\"{Discovery}\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                $"<s:Header><a:Action>{Discovery}/Probe</a:Action><a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID><a:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To></s:Header>" +
                "<s:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></s:Body></s:Envelope>");
        }

        /// <summary>
        /// Id is the endpoint address, Ips the hosts of the XAddrs; the name scope gives HostName
        /// and the hardware scope part_number.
        /// </summary>
        public static IEnumerable<Service> ReadProbeMatches(byte[] data)
        {
            // The method is an iterator, so nothing is parsed until the caller enumerates it; an
            // XmlException from malformed text surfaces at that point.
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(data));
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", Addressing);
            ns.AddNamespace("d", Discovery);
            foreach (XmlElement match in doc.SelectNodes("//d:ProbeMatches/d:ProbeMatch", ns))
            {
                var service = new Service
                {
                    Id = match.SelectSingleNode("a:EndpointReference/a:Address", ns)?.InnerText.Trim(),
                    DeviceType = DeviceType.NetworkedCamera,
                };
                // XAddrs is a whitespace-separated list of URLs; each one contributes its host,
                // relative or invalid entries are dropped, and a host repeated across URLs appears
                // only once.
                service.Ips = Words(match, "d:XAddrs", ns).Select(x => Uri.TryCreate(x, UriKind.Absolute, out var uri) ? uri.Host : null)
                    .Where(x => x != null).Distinct().ToList();
                foreach (var scope in Words(match, "d:Scopes", ns).Where(x => x.StartsWith(Scope, StringComparison.OrdinalIgnoreCase)))
                {
                    // The split happens once, so "name/Front%20Door" yields the category name and
                    // the unescaped value "Front Door"; a category with no '/' gets "".
                    var parts = scope.Substring(Scope.Length).Split(new[] { '/' }, 2);
                    var value = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
                    // The category must match exactly, while the prefix ignores case; a later name
                    // scope overwrites an earlier one.
                    if (parts[0] == "name")
                    {
                        service.HostName = value;
                    }
                    else if (parts[0] == "hardware")
                    {
                        service.TextRecords["part_number"] = value;
                    }
                }
                // A match with no endpoint address is skipped, because Id is the key of the
                // service list.
                if (!string.IsNullOrEmpty(service.Id))
                {
                    yield return service;
                }
            }
        }

        private static string[] Words(XmlElement parent, string path, XmlNamespaceManager ns)
        {
            // A missing element yields no words.
            return (parent.SelectSingleNode(path, ns)?.InnerText ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
