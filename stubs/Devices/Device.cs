// Part of the stand-in devices: one device's state in memory and its web endpoints.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TALDEZA.LanviNix.Devices
{
    public class Device
    {
        private readonly object _Lock = new object();
        private readonly HttpServer _Server;
        private readonly List<string> _Cards;
        private readonly string _WebConfigurationPath;
        private readonly bool _HasZoneInfo;
        private readonly bool _PeripheralSecurity;
        private XDocument _NetworkConfiguration;
        private DateTime _Booted = DateTime.Now;
        private TimeSpan _ClockOffset = TimeSpan.Zero;
        private string _TimeZone = "America/Chicago";
        private bool _NtpEnabled = true;
        private List<string> _NtpServers = new List<string> { "127.0.0.1" };
        private static byte[] _Snapshot;

        public Device(XmlElement e)
        {
            Id = e.GetAttribute("id");
            Ip = e.GetAttribute("ip");
            Type = e.GetAttribute("type");
            PartNumber = e.GetAttribute("part_number");
            WebConfigurationAddress = e.GetAttribute("web_cfg_url");
            _WebConfigurationPath = WebConfigurationAddress.Trim('/');
            Password = e.GetAttribute("password");
            HardwareId = e.GetAttribute("hardware_id");
            OperationMode = e.GetAttribute("operation_mode");
            _Cards = e.GetAttribute("cards").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            _HasZoneInfo = e.GetAttribute("zoneinfo") != "false";
            _PeripheralSecurity = e.GetAttribute("peripheral_security") == "true";
            var host = e.GetAttribute("host");
            _NetworkConfiguration = new XDocument(new XElement("network_configuration",
                new XElement("hostname", host),
                new XElement("enable_dns", "true"),
                new XElement("primary_dns", "127.0.0.53"),
                new XElement("secondary_dns", ""),
                new XElement("interface", new XElement("name", "LAN A"), new XElement("operate_with_any_poe_pse", "false"), new XElement("mode", "auto")),
                new XElement("interface", new XElement("name", "LAN B"), new XElement("operate_with_any_poe_pse", "false"), new XElement("mode", "static"),
                    new XElement("address", "127.1.0." + Ip.Split('.').Last()), new XElement("netmask", "255.255.0.0"),
                    new XElement("route", new XElement("address", "127.2.0.0"), new XElement("netmask", "255.255.0.0"), new XElement("route", "127.1.0.1")))));
            _Server = new HttpServer(new IPEndPoint(IPAddress.Parse(Ip), 80), Handle);
        }

        public string Id { get; }
        public string Ip { get; }
        public string Type { get; }
        public string PartNumber { get; }
        public string WebConfigurationAddress { get; }
        public string HardwareId { get; }
        public bool IsRunning { get; private set; }
        public bool IdMode { get; private set; }
        public string Password { get; private set; }
        public string OperationMode { get; private set; }
        public bool IsCamera => Type == "NetworkedCamera";

        public string HostName
        {
            get
            {
                lock (_Lock)
                {
                    return (string)_NetworkConfiguration.Root.Element("hostname");
                }
            }
        }

        public event EventHandler Stopped;

        public void Start()
        {
            _Server.Start();
            IsRunning = true;
        }

        /// <summary>
        /// The device leaves: its web server closes and discovery says goodbye for it.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                IsRunning = false;
                _Server.Stop();
                Stopped?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The paths that ask for the password, as the library sends it: changes and protected
        /// reads. Status, id mode, cards, pages, zones, stream statistics and snapshots are open.
        /// </summary>
        private static readonly HashSet<string> _Protected = new HashSet<string>
        {
            "cgi-bin/network_configuration_xml", "cgi-bin/hardware_id", "cgi-bin/feature_keys_xml", "cgi-bin/feature_key_add", "cgi-bin/operation_mode",
            "cgi-bin/time", "cgi-bin/ntp_configuration_xml", "cgi-bin/system_state", "cgi-bin/device-reboot", "cgi-bin/password_set",
        };

        private bool Authorized(HttpRequest request)
        {
            var identify = request.Method == "POST" && (request.Path == "cgi-bin/id_mode" || request.Path == "taldeza-api/id-mode");
            if (string.IsNullOrEmpty(Password) || !(identify || _Protected.Contains(request.Path)))
            {
                return true;
            }
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + Password));
            // The whole Authorization value must equal "Basic " followed by the Base64 of
            // admin:password, character for character. A scheme written in another case, such as
            // "basic", is refused here, although HTTP compares authentication scheme names without
            // regard to case.
            return request.Headers.TryGetValue("Authorization", out var given) && given == expected;
        }

        private HttpResponse Handle(HttpRequest request)
        {
            if (!Authorized(request))
            {
                var denied = HttpResponse.Text("<html><body>401 Unauthorized</body></html>", "text/html", 401);
                denied.Headers["WWW-Authenticate"] = $"Basic realm=\"{HostName}\"";
                return denied;
            }
            lock (_Lock)
            {
                return Route(request) ?? HttpResponse.Text("Not Found", status: 404);
            }
        }

        private HttpResponse Route(HttpRequest r)
        {
            bool post = r.Method == "POST";
            switch (r.Path)
            {
                case "":
                case "index.html":
                    return Page(IsCamera ? "Camera" : "Device", _PeripheralSecurity ? "<a href=\"#8021\">IP Peripheral Security</a>" : "");
                case "network-services":
                    return Page("Network Services", "");
                case "snapshot.jpg" when IsCamera:
                    return new HttpResponse { ContentType = "image/jpeg", Body = Snapshot() };
                case "taldeza-api/id-mode":
                    if (post)
                    {
                        IdMode = r.BodyText.Contains("true");
                    }
                    return HttpResponse.Text($"{{ \"on\":{(IdMode ? "true" : "false")} }}", "application/json");
                case "cgi-bin/id_mode":
                    if (post && r.Query.TryGetValue("mode", out var mode))
                    {
                        IdMode = mode == "on";
                    }
                    return HttpResponse.Text($"mode={(IdMode ? "on" : "off")}\r\n");
                case "cgi-bin/status_xml":
                    return Xml(Status());
                case "iocards.xml" when _Cards.Count > 0:
                    return Xml(new XElement("iocards", _Cards.Select((type, i) => new XElement("iocard", new XElement("slot", i + 1), new XElement("type", type)))));
                case "cgi-bin/network_configuration_xml":
                    if (post)
                    {
                        _NetworkConfiguration = XDocument.Load(new MemoryStream(r.Body));
                    }
                    return Xml(_NetworkConfiguration.Root);
                case "cgi-bin/hardware_id" when HardwareId != "":
                    return HttpResponse.Text(HardwareId);
                case "cgi-bin/feature_keys_xml" when HardwareId != "":
                    return Xml(new XElement("features",
                        Feature("Scripting", "1", "", "1"), Feature("PlayerChannels", "1", "32", "1"), Feature("Dante", "1", "", "0")));
                case "cgi-bin/feature_key_add" when post && HardwareId != "":
                    // The device is where keys are checked, and this one takes none.
                    var key = HttpServer.Form(r.BodyText).TryGetValue("key", out var k) ? k : "";
                    return Xml(new XElement("HTML", new XElement("BODY", new XElement("fault",
                        new XAttribute("code", 3), new XAttribute("pretty", "The feature key was not accepted."), new XAttribute("extra", "Key: " + key)))));
                case "cgi-bin/operation_mode" when OperationMode != "":
                    if (r.Query.TryGetValue("mode", out var operation) && (operation == "normal" || operation == "peripheral"))
                    {
                        OperationMode = operation;
                    }
                    return HttpResponse.Text(OperationMode + "\r\n");
                case "cgi-bin/time":
                    if (post)
                    {
                        var sent = XDocument.Load(new MemoryStream(r.Body)).Root;
                        if (sent.Element("date") != null)
                        {
                            _ClockOffset = DateTime.ParseExact((string)sent.Element("date"), "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) - DateTime.Now;
                        }
                        if (sent.Element("timezone") != null)
                        {
                            _TimeZone = (string)sent.Element("timezone");
                        }
                    }
                    return Xml(new XElement("time", new XElement("date", (DateTime.Now + _ClockOffset).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)), new XElement("timezone", _TimeZone)));
                case "cgi-bin/ntp_configuration_xml":
                    if (post)
                    {
                        var sent = XDocument.Load(new MemoryStream(r.Body)).Root;
                        _NtpEnabled = (string)sent.Element("enabled") == "yes";
                        _NtpServers = sent.Elements("server").Select(s => (string)s).ToList();
                    }
                    return Xml(new XElement("ntp_configuration", new XElement("enabled", _NtpEnabled ? "yes" : "no"), _NtpServers.Select(s => new XElement("server", s))));
                case "zoneinfo.xml" when _HasZoneInfo:
                    return Xml(new XElement("timezone_info",
                        Zone("America", "Chicago", "US", "United States", "Central Time", "America/Chicago"),
                        Zone("Europe", "Berlin", "DE", "Germany", "", "Europe/Berlin"),
                        Zone("Asia", "Tokyo", "JP", "", "", "Asia/Tokyo")));
                case "cgi-bin/system_state":
                    return new HttpResponse { ContentType = "application/octet-stream", Body = LogArchive() };
                case "cgi-bin/device-reboot":
                    _Booted = DateTime.Now;
                    IdMode = false;
                    return HttpResponse.Text("Rebooting\r\n");
                case "cgi-bin/password_set":
                    r.Query.TryGetValue("password1", out var first);
                    r.Query.TryGetValue("password2", out var second);
                    if (first != second)
                    {
                        return HttpResponse.Text("Passwords do not match", status: 400);
                    }
                    Password = first ?? "";
                    return HttpResponse.Text("Password set");
                case "cgi-bin/stream_stats_xml":
                    var seconds = (long)(DateTime.Now - _Booted).TotalSeconds;
                    return Xml(new XElement("stream_stats",
                        Stream("AES67 Tx 1", "transmit", "active", "1536", seconds * 1000, 0),
                        Stream("AES67 Rx 1", "receive", "active", "1536", seconds * 1000, seconds / 600)));
            }
            if (_WebConfigurationPath != "" && r.Path == _WebConfigurationPath)
            {
                return Page("Configuration", "<form><input name=\"name\" value=\"" + HostName + "\"/></form>");
            }
            return null;
        }

        private HttpResponse Page(string title, string body)
        {
            return HttpResponse.Text($"<!DOCTYPE html><html><head><title>{title}: {HostName}</title></head><body><h1>{title}: {HostName}</h1>{body}</body></html>", "text/html");
        }

        private static HttpResponse Xml(XElement root)
        {
            return HttpResponse.Text(root.ToString(), "text/xml");
        }

        private static XElement Feature(string name, string value, string extra, string valid)
        {
            return new XElement("feature", new XElement("feature", name), new XElement("value", value), new XElement("extra", extra), new XElement("valid", valid));
        }

        private static XElement Zone(string continent, string region, string code, string country, string comment, string tz)
        {
            return new XElement("timezone", new XElement("continent", continent), new XElement("region", region), new XElement("country_code", code),
                new XElement("country", country), new XElement("comment", comment), new XElement("tz", tz));
        }

        private static XElement Stream(string name, string type, string state, string bitrate, long packets, long errors)
        {
            return new XElement("stream", new XElement("name", name), new XElement("type", type), new XElement("state", state),
                new XElement("bitrate", bitrate), new XElement("packets", packets), new XElement("errors", errors));
        }

        /// <summary>
        /// What status_xml reports: the host name and each interface from the current
        /// configuration, a static interface with its static address, an automatic one with the
        /// device's own.
        /// </summary>
        private XElement Status()
        {
            var config = _NetworkConfiguration.Root;
            var running = Type == "Core";
            return new XElement("status",
                new XElement("device_name", (string)config.Element("hostname")),
                new XElement("firmware_version", "9.4.0"),
                new XElement("id_mode", IdMode ? "on" : "off"),
                new XElement("design",
                    new XElement("pretty_name", running ? "Main Design" : ""),
                    new XElement("state_code", running ? 2 : 0),
                    new XElement("state_pretty", running ? "Running" : "Idle"),
                    new XElement("uptime", (DateTime.Now - _Booted).ToString(@"d\.hh\:mm\:ss")),
                    new XElement("redundancy_state", "")),
                new XElement("network_interfaces", config.Elements("interface").Select((i, n) =>
                {
                    var mode = (string)i.Element("mode");
                    var isStatic = mode == "static";
                    return new XElement("network_interface",
                        new XElement("name", (string)i.Element("name")),
                        new XElement("mac_address", $"00:60:74:00:{Ip.Split('.').Last().PadLeft(2, '0')}:{n:00}"),
                        new XElement("address", isStatic ? (string)i.Element("address") : mode == "auto" ? Ip : ""),
                        new XElement("mask", isStatic ? (string)i.Element("netmask") : mode == "auto" ? "255.0.0.0" : ""),
                        new XElement("gateway", isStatic ? (string)i.Element("default_route") ?? "" : ""),
                        new XElement("link", mode == "off" ? "DOWN" : "UP"),
                        new XElement("chassis", "switch-1"),
                        new XElement("port", "port " + (n + 1)),
                        new XElement("vlan", "1"),
                        new XElement("link_speed", mode == "off" ? "0" : "1000"));
                })));
        }

        private byte[] LogArchive()
        {
            var ms = new MemoryStream();
            using (var gzip = new GZipStream(ms, CompressionMode.Compress))
            {
                var log = Encoding.UTF8.GetBytes($"{DateTime.Now:s} {HostName}: log archive of {PartNumber}, up since {_Booted:s}\n");
                gzip.Write(log, 0, log.Length);
            }
            return ms.ToArray();
        }

        private static byte[] Snapshot()
        {
            if (_Snapshot == null)
            {
                using (var bitmap = new Bitmap(640, 360))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.Black);
                    }
                    bitmap.Save(ms, ImageFormat.Jpeg);
                    _Snapshot = ms.ToArray();
                }
            }
            return _Snapshot;
        }
    }
}
