/*
 * Reads and writes a device's clock, time zone and NTP settings as XML over HTTP. Get builds an
 * instance by loading the zone list, then the cgi-bin/time document, then the NTP configuration.
 * Set posts the time zone, the date and the NTP settings in turn and reports the outcome in a
 * message box. Scalar properties are guarded by one lock, while the NTP server list is edited in
 * place. TimeZones.Get falls back to a built-in list of four US zones when the device's zone file
 * can't be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Xml;
using System.Net;
using TALDEZA.LanviNix.Discovery;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class TimeSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Guards only the three scalar fields; NtpServers and the zone list are not covered.
        /// </summary>
        private object _Lock = new object();
        /// <summary>
        /// The same collection instance is kept for the object's lifetime and changed with Clear
        /// and Add, so bindings to NtpServers stay attached.
        /// </summary>
        private ObservableCollection<string> _NtpServers = new ObservableCollection<string>();

        DateTime _CurrentDate;
        string _TimeZone;
        bool _IsNtpEnabled;
        /// <summary>
        /// Filled only by Get; it stays null on an instance made with the constructor.
        /// </summary>
        private List<TimeZone> _AvailableTimeZones;
        public event PropertyChangedEventHandler PropertyChanged;

        public TimeSettings()
        {
        }

        public DateTime CurrentDate
        {
            get
            {
                lock (_Lock)
                {
                    return _CurrentDate;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _CurrentDate = value;
                }
                // The event is raised after the lock is released. It fires on every set, even when
                // the value is unchanged.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentDate"));
            }
        }

        public string TimeZone
        {
            get
            {
                lock (_Lock)
                {
                    return _TimeZone;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _TimeZone = value;
                }
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TimeZone"));
            }
        }

        public bool IsNtpEnabled
        {
            get
            {
                lock (_Lock)
                {
                    return _IsNtpEnabled;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _IsNtpEnabled = value;
                }
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsNtpEnabled"));
            }
        }
        public ObservableCollection<string> NtpServers => _NtpServers;

        /// <summary>
        /// Creates an element with the given text and appends it to parent; parent must belong to
        /// doc.
        /// </summary>
        void AddXmlElement(XmlDocument doc, XmlElement parent, string tag, string innerText)
        {
            var child = doc.CreateElement(tag);
            child.InnerText = innerText;
            parent.AppendChild(child);
        }

        /// <summary>
        /// Credentials for user "admin" are attached only when a password is given. Network errors
        /// from either download are not caught here and reach the caller. The zone list is fetched
        /// synchronously before the first await.
        /// </summary>
        public static async Task<TimeSettings> Get(CommunicationMethod commMethod, string password)
        {
            var settings = new TimeSettings();
            using (var wc = new WebClient())
            {
                if (!string.IsNullOrEmpty(password))
                    wc.Credentials = new NetworkCredential("admin", password);

                // TimeZones.Get handles its own errors, so a failed zone download leaves an empty
                // or fallback list instead of aborting.
                settings._AvailableTimeZones = TimeZones.Get(commMethod);
                var uri = commMethod.MakeUri("cgi-bin/time");
                settings.LoadDateTime(await wc.DownloadStringTaskAsync(uri));
                uri = commMethod.MakeUri("cgi-bin/ntp_configuration_xml");
                settings.LoadNtp(await wc.DownloadStringTaskAsync(uri));
            }
            return settings;
        }

        void LoadDateTime(string data)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(data);
                // The first 19 characters match the "yyyy/MM/dd HH:mm:ss" shape that SaveTime
                // writes; any trailing part such as an offset is dropped. A shorter or missing
                // value makes Substring throw, which leads to the fallback below.
                CurrentDate = DateTime.Parse(GetElementText(doc, "time/date").Substring(0, 19));
                TimeZone = GetElementText(doc, "time/timezone");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // On any parse failure, the local clock and "America/Denver" are used, and the
                // error is only written to the console.
                CurrentDate = DateTime.Now;
                TimeZone = "America/Denver";
            }
        }

        void LoadNtp(string data)
        {
            // Empty data leaves the current values alone; on a new instance these are false and an
            // empty list.
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(data);
                    // Only the exact text "yes" enables NTP; a missing element or any other text
                    // gives false.
                    IsNtpEnabled = GetElementText(doc, "ntp_configuration/enabled") == "yes";
                    _NtpServers.Clear();
                    foreach (var node in doc.SelectNodes("ntp_configuration/server").OfType<XmlElement>())
                        _NtpServers.Add(node.InnerText);
                }
                catch (Exception)
                {
                    IsNtpEnabled = false;
                    // Clearing again here means a failure part-way through the server loop leaves
                    // no partial list.
                    _NtpServers.Clear();
                }
            } 
        }

        /// <summary>
        /// Returns "" when the path matches nothing or matches a non-element node.
        /// </summary>
        string GetElementText(XmlNode node, string path)
        {
            var element = node.SelectSingleNode(path) as XmlElement;
            if (element == null)
                return "";
            return element.InnerText;
        }

        async Task SaveTime(CommunicationMethod commMethod, string password)
        {
            //build the xml
            var toSave = string.Format(@"<time><date>{0}</date></time>",CurrentDate.ToString(@"yyyy\/MM\/dd HH\:mm\:ss"));

            using (var wc = new WebClient())
            {
                if (!string.IsNullOrEmpty(password))
                    wc.Credentials = new NetworkCredential("admin", password);
                var uri = commMethod.MakeUri("cgi-bin/time");
                await wc.UploadStringTaskAsync(uri, toSave);
            }
        }
        /// <summary>
        /// Sends only the timezone element to the same endpoint as the date, as a separate request.
        /// </summary>
        async Task SaveTimeZone(CommunicationMethod commMethod, string password)
        {
            //build the xml
            var toSave = string.Format(@"<time><timezone>{0}</timezone></time>", this.TimeZone);

            using (var wc = new WebClient())
            {
                if (!string.IsNullOrEmpty(password))
                    wc.Credentials = new NetworkCredential("admin", password);
                var uri = commMethod.MakeUri("cgi-bin/time");
                await wc.UploadStringTaskAsync(uri, toSave);
            }
        }
        async Task SaveNtp(CommunicationMethod commMethod, string password)
        {
            using (var wc = new WebClient())
            {
                if (!string.IsNullOrEmpty(password))
                    wc.Credentials = new NetworkCredential("admin", password);
                var uri = commMethod.MakeUri("cgi-bin/ntp_configuration_xml");

                //build the xml
                using (var sw = new StringWriterUtf8())
                {
                    // XmlWriter escapes special characters in server names. The writer must be
                    // disposed before sw is read, or buffered output would be missing.
                    using (var wr = XmlWriter.Create(sw))
                    {
                        wr.WriteStartElement("ntp_configuration");
                            wr.WriteStartElement("enabled");
                            wr.WriteString(IsNtpEnabled ? "yes" : "no");
                            wr.WriteEndElement();
                            foreach (var s in NtpServers)
                            {
                                wr.WriteStartElement("server");
                                wr.WriteString(s);
                                wr.WriteEndElement();
                            }
                        wr.WriteEndElement();
                    }
                    // Because of StringWriterUtf8, the XML declaration says utf-8 rather than the
                    // UTF-16 a plain StringWriter reports.
                    await wc.UploadStringTaskAsync(uri, sw.ToString());
                }


            }
        }
        /// <summary>
        /// The first failing request stops the rest, while earlier posts stay applied. Errors are
        /// shown to the user and not rethrown, so the returned task always completes successfully.
        /// </summary>
        public async Task Set(CommunicationMethod commMethod, string password)
        {
            try
            {
                //save timezone first
                await SaveTimeZone(commMethod, password);
                //then save time
                await SaveTime(commMethod, password);
                //then save ntp settings
                await SaveNtp(commMethod, password);
                MessageBox.Show("Date / Time set!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Error setting date/time : {0}", ex.Message), "Error");
            }
        }
        /// <summary>
        /// Null until the instance comes from Get.
        /// </summary>
        public List<TimeZone> AvailableTimeZones => _AvailableTimeZones;

        public class StringWriterUtf8 : System.IO.StringWriter
        {
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }
    }

    public class NtpServer
    {
        public string Name { get; set; }
    }
    /// <summary>
    /// One entry of the zone list. Zone holds the tz identifier, such as "America/Denver", in the
    /// same form as the TimeSettings.TimeZone string. Inside this namespace the name hides
    /// System.TimeZone.
    /// </summary>
    public class TimeZone
    {
        public string Continent { get; set; }
        public string Region { get; set; }
        public string Zone { get; set; }
        public string Country { get; set; }
        public string Comment { get; set; }
    }
    public static class TimeZones
    {
        static string GetElementText(XmlNode node, string path)
        {
            var element = node.SelectSingleNode(path) as XmlElement;
            if (element == null)
                return string.Empty;
            return element.InnerText;
        }

        /// <summary>
        /// Downloads zoneinfo.xml synchronously and maps each timezone element to a TimeZone.
        /// Errors are logged and never thrown, so the result may be empty or partial.
        /// </summary>
        public static List<TimeZone> Get(CommunicationMethod commMethod)
        {
            var rtn = new List<TimeZone>();
            var content = "";
            using (var wc = new WebClient())
            {
                try
                {
                    var uri = commMethod.MakeUri(@"zoneinfo.xml");
                    var doc = new XmlDocument();

                    try
                    {
                        content = wc.DownloadString(uri);
                        doc.LoadXml(content);
                    }
                    catch (Exception)
                    {
                        // Used when the download or its parsing fails: four US zones in the same
                        // schema as the device file.
                        doc.LoadXml(@"<timezone_info><timezone><continent>America</continent><region>New York</region><country_code>US</country_code><country>United States</country><location>+404251-0740023</location><comment>Eastern Time</comment><tz>America/New_York</tz></timezone><timezone><continent>America</continent><region>Chicago</region><country_code>US</country_code><country>United States</country><location>+415100-0873900</location><comment>Central Time</comment><tz>America/Chicago</tz></timezone><timezone><continent>America</continent><region>Denver</region><country_code>US</country_code><country>United States</country><location>+394421-1045903</location><comment>Mountain Time</comment><tz>America/Denver</tz></timezone><timezone><continent>America</continent><region>Los Angeles</region><country_code>US</country_code><country>United States</country><location>+340308-1181434</location><comment>Pacific Time</comment><tz>America/Los_Angeles</tz></timezone></timezone_info>");
                    }

                    // Missing child elements become empty strings, so an entry without "tz" is
                    // still added with an empty Zone.
                    foreach (var node in doc.SelectNodes("timezone_info/timezone").OfType<XmlElement>())
                    {
                        var country = GetElementText(node, "country");
                        if (string.IsNullOrEmpty(country))
                            country = GetElementText(node, "country_code");

                        rtn.Add(new TimeZone()
                        {
                            Comment = GetElementText(node, "comment"),
                            Continent = GetElementText(node, "continent"),
                            Country = country,
                            Region = GetElementText(node, "region"),
                            Zone = GetElementText(node, "tz"),
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The logged content is the downloaded text, or empty when the download itself
                    // failed.
                    Console.WriteLine(ex.Message + Environment.NewLine + content);
                }
            }
            return rtn;
        }
    }
}
