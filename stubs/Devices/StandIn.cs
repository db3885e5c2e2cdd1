// Stand-in devices: not the devices' software, a plain program that plays them on loopback. It
// answers DNS-SD queries and WS-Discovery probes on the endpoints that the discovery settings name,
// and each device serves its web pages on its own address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using TALDEZA.LanviNix.Discovery;

namespace TALDEZA.LanviNix.Devices
{
    public class StandIn
    {
        private readonly List<IPEndPoint> _Queriers = new List<IPEndPoint>();
        private UdpClient _DnsSd;
        private UdpClient _WSDiscovery;

        public List<Device> Devices { get; } = new List<Device>();

        public static StandIn Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            var standIn = new StandIn();
            foreach (XmlElement e in doc.SelectNodes("devices/device"))
            {
                var device = new Device(e);
                device.Stopped += (s, a) => standIn.Goodbye(device);
                standIn.Devices.Add(device);
            }
            return standIn;
        }

        public Device this[string id] => Devices.First(d => d.Id == id);

        public void Start()
        {
            _DnsSd = new UdpClient(DiscoverySettings.DnsSdEndpoint);
            _WSDiscovery = new UdpClient(DiscoverySettings.WSDiscoveryEndpoint);
            new Thread(() => Listen(_DnsSd, AnswerDnsSd)) { IsBackground = true }.Start();
            new Thread(() => Listen(_WSDiscovery, AnswerProbe)) { IsBackground = true }.Start();
            foreach (var device in Devices)
            {
                device.Start();
            }
        }

        public void Stop()
        {
            foreach (var device in Devices)
            {
                device.Stop();
            }
            _DnsSd.Close();
            _WSDiscovery.Close();
        }

        private static void Listen(UdpClient udp, Action<byte[], IPEndPoint> answer)
        {
            while (true)
            {
                try
                {
                    IPEndPoint from = null;
                    var data = udp.Receive(ref from);
                    answer(data, from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException) when (udp.Client == null)
                {
                    return;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each running device answers a PTR query for the service type with its PTR, SRV, TXT and
        /// A records, sent straight back to the querier.
        /// </summary>
        private void AnswerDnsSd(byte[] data, IPEndPoint from)
        {
            var query = DnsMessage.Parse(data);
            if (query.IsResponse || !query.Questions.Any(q => q.Value == DnsMessage.PTR && q.Key.Trim('.') == ServiceBrowser.ServiceType))
            {
                return;
            }
            lock (_Queriers)
            {
                if (!_Queriers.Contains(from))
                {
                    _Queriers.Add(from);
                }
            }
            foreach (var device in Devices.Where(d => d.IsRunning && !d.IsCamera))
            {
                Send(_DnsSd, Records(device, 120).ToBytes(), from);
            }
        }

        private static DnsMessage Records(Device device, uint ttl)
        {
            var instance = device.Id + "." + ServiceBrowser.ServiceType;
            var host = device.HostName + ".local";
            var texts = new List<string> { "type=" + device.Type, "part_number=" + device.PartNumber };
            if (device.WebConfigurationAddress != "")
            {
                texts.Add("web_cfg_url=" + device.WebConfigurationAddress);
            }
            var msg = new DnsMessage { IsResponse = true };
            msg.Records.Add(new DnsRecord { Name = ServiceBrowser.ServiceType, Type = DnsMessage.PTR, Ttl = ttl, Target = instance });
            msg.Records.Add(new DnsRecord { Name = instance, Type = DnsMessage.SRV, Ttl = ttl, Target = host, Port = 80 });
            msg.Records.Add(new DnsRecord { Name = instance, Type = DnsMessage.TXT, Ttl = ttl, Texts = texts });
            msg.Records.Add(new DnsRecord { Name = host, Type = DnsMessage.A, Ttl = ttl, Address = IPAddress.Parse(device.Ip) });
            return msg;
        }

        /// <summary>
        /// A stopped device's records with a TTL of 0 go to every querier seen.
        /// </summary>
        private void Goodbye(Device device)
        {
            if (device.IsCamera || _DnsSd == null)
            {
                return;
            }
            var bye = Records(device, 0).ToBytes();
            lock (_Queriers)
            {
                foreach (var querier in _Queriers)
                {
                    Send(_DnsSd, bye, querier);
                }
            }
        }

        private void AnswerProbe(byte[] data, IPEndPoint from)
        {
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(data));
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", WSDiscoveryMessages.Addressing);
            ns.AddNamespace("d", WSDiscoveryMessages.Discovery);
            if (doc.SelectSingleNode("//d:Probe", ns) == null)
            {
                return;
            }
            var messageId = doc.SelectSingleNode("//a:MessageID", ns)?.InnerText;
            // Every running camera answers every Probe, whatever Types or Scopes the probe asks
            // for. A WS-Discovery target service sends a ProbeMatch only when it matches both.
            foreach (var camera in Devices.Where(d => d.IsRunning && d.IsCamera))
            {
                var scopes = $"onvif://www.onvif.org/name/{Uri.EscapeDataString(camera.HostName)} onvif://www.onvif.org/hardware/{Uri.EscapeDataString(camera.PartNumber)}";
                var match = $"<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"{WSDiscoveryMessages.Soap}\" xmlns:a=\"{WSDiscoveryMessages.Addressing}\" xmlns:d=\"{WSDiscoveryMessages.Discovery}\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                    $"<s:Header><a:Action>{WSDiscoveryMessages.Discovery}/ProbeMatches</a:Action><a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID><a:RelatesTo>{Escape(messageId)}</a:RelatesTo><a:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:To></s:Header>" +
                    $"<s:Body><d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>{Escape(camera.Id)}</a:Address></a:EndpointReference><d:Types>dn:NetworkVideoTransmitter</d:Types>" +
                    $"<d:Scopes>{Escape(scopes)}</d:Scopes><d:XAddrs>http://{camera.Ip}/onvif/device_service</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>";
                Send(_WSDiscovery, Encoding.UTF8.GetBytes(match), from);
            }
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text ?? "");
        }

        private static void Send(UdpClient udp, byte[] data, IPEndPoint to)
        {
            try
            {
                udp.Send(data, data.Length, to);
            }
            catch (Exception)
            {
            }
        }
    }
}
