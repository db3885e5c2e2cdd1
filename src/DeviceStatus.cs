/*
 * Fetches device state over HTTP and turns it into bindable objects. GetDeviceStatus downloads
 * cgi-bin/status_xml and passes it to FromStream, which builds a DeviceStatus with one
 * DeviceInterface per network_interface element. When the XML has no id_mode, a second request to
 * cgi-bin/id_mode fills IsId. The camera and CMS5k variants only probe one page and mark the
 * status "Missing" on failure, while GetDeviceCards lists slot cards from iocards.xml. Both
 * classes raise PropertyChanged from their setters, including the computed StatusString and
 * LLDPInfo when a part changes; IsId and IsUp raise it only on a real change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TALDEZA.LanviNix.Discovery;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class DeviceStatus : INotifyPropertyChanged
    {
        public delegate void StatusGetHandler(DeviceStatus status, object arg, Exception err);

        /// <summary>
        /// Each iocard element yields one IOCard: &lt;slot&gt;3&lt;/slot&gt; gives Name "Slot 3",
        /// and a missing slot or type child leaves that property unset. An HTML body yields an
        /// empty list, while any thrown exception yields null.
        /// </summary>
        public static async Task<List<IOCard>> GetDeviceCards(Discovery.CommunicationMethod commMethod)
        {
            try
            {
				Uri uri = commMethod.MakeUri("iocards.xml");
				var wc = new WebClient();
                wc.DownloadStringCompleted += wc_DownloadStringCompleted;
				XmlDocument doc = new XmlDocument();
				var result = await wc.DownloadStringTaskAsync(uri);
				var cards = new List<IOCard>();
				if (result.IndexOf("<!doctype html", StringComparison.InvariantCultureIgnoreCase) < 0)
				{ // check to see if our settings page caught us and gave us a login screen instead.
					doc.LoadXml(result);
					foreach (XmlElement node in doc.SelectNodes("iocards/iocard").OfType<XmlElement>())
					{
						var card = new IOCard();
						var nameNode = node.SelectSingleNode("slot") as XmlElement;
						if (nameNode != null)
						{
							card.Name = "Slot " + nameNode.InnerText;
						}
						var typeNode = node.SelectSingleNode("type") as XmlElement;
						if (typeNode != null)
						{
							card.Type = typeNode.InnerText;
						}
						cards.Add(card);
					}
				}
				return cards;
			}
			catch (WebException)
			{
			}
			catch (XmlException)
			{
			}
			catch (Exception)
			{
			}
			return null;
        }

		/// <summary>
		/// Trims the body and splits it on '='. It returns true only when there are exactly two
		/// parts and the second is "on": "id_mode=on" gives true, while "id_mode=off", extra '='
		/// signs or any failure give false.
		/// </summary>
		protected static async Task<bool> GetId(Discovery.CommunicationMethod commMethod)
		{
			try
			{
				var uri = commMethod.MakeUri(@"cgi-bin/id_mode");

				var wc = new WebClient();
				wc.DownloadStringCompleted += wc_DownloadStringCompleted;
					var result = await wc.DownloadStringTaskAsync(uri);
					var tokens = result.Trim().Split(new char[] { '=' });
					if (tokens.Length == 2)
					{
						return (tokens[1] == "on");
					}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Unlike GetId, a failure is rethrown as TimeoutException naming the IP and port. Any body
		/// containing "true" counts as on.
		/// </summary>
		protected static async Task<bool> GetCameraId(Discovery.CommunicationMethod commMethod)
		{
			try
			{
				var uri = commMethod.MakeUri(@"taldeza-api/id-mode");
				var wc = new WebClient();
				wc.DownloadStringCompleted += wc_DownloadStringCompleted;
					var result = await wc.DownloadStringTaskAsync(uri);
					return result.Contains(@"true");
			}
			catch (Exception)
			{
				throw new TimeoutException(string.Format("{0}:{1} did not respond.", commMethod.IP,
					commMethod.Port));
			}
		}

		/// <summary>
		/// Shared completion handler: once a download ends, it detaches itself and disposes the
		/// WebClient, which the Get methods create without a using block.
		/// </summary>
		private static void wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			var wc = sender as WebClient;
			if (wc != null)
			{
				wc.DownloadStringCompleted -= wc_DownloadStringCompleted;
				wc.Dispose();
			}
		}

		/// <summary>
		/// Exceptions from the status download or XML parsing reach the caller, unlike the other
		/// Get methods. The id_mode request is made only when the XML lacked an id_mode value, and
		/// GetId turns its own failures into false.
		/// </summary>
		public static async Task<DeviceStatus> GetDeviceStatus(Discovery.CommunicationMethod commMethod)
        {
            var wc = new WebClient();
            wc.DownloadDataCompleted += wc_DownloadDataCompleted;
            Uri uri = commMethod.MakeUri("cgi-bin/status_xml");
                byte[] bytes = await wc.DownloadDataTaskAsync(uri);
                using (var ms = new MemoryStream(bytes))
                {
                    var status = FromStream(ms);
                    if(status.IsId == null)
                    {
                        status.IsId = await GetId(commMethod);
                    }
                    return status;
                }
        }

        private static void wc_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            var wc = sender as WebClient;
            if (wc != null)
            {
                wc.DownloadDataCompleted -= wc_DownloadDataCompleted;
                wc.Dispose();
            }
        }

        /// <summary>
        /// A new DeviceStatus always has IsId null, so the id request is always made. On failure
        /// only StatusPretty is set to "Missing", and IsId stays null.
        /// </summary>
        public static async Task<DeviceStatus> GetCameraStatus(Discovery.CommunicationMethod commMethod)
        {
            DeviceStatus status = new DeviceStatus();
            try
			{
                if (status.IsId == null)
                {
                    status.IsId = await GetCameraId(commMethod);
                }
			}
			catch (TimeoutException)
			{
				status.StatusPretty = "Missing";
			}
			catch (Exception)
			{
				status.StatusPretty = "Missing";
			}
			return status;
		}

		/// <summary>
		/// Only checks that index.html downloads and discards the body. A reachable device gets a
		/// DeviceStatus with nothing filled in; an unreachable one gets StatusPretty "Missing".
		/// </summary>
		public static async Task<DeviceStatus> GetCMS5kStatus(Discovery.CommunicationMethod commMethod)
		{
			DeviceStatus status = new DeviceStatus();
			try
			{
				Uri uri = commMethod.MakeUri("index.html");
				using (var wc = new WebClient())
				{
					wc.DownloadStringCompleted += wc_DownloadStringCompleted;
					await wc.DownloadStringTaskAsync(uri);
				}
			}
			catch (Exception)
			{
				status.StatusPretty = "Missing";
			}
			return status;
		}

        /// <summary>
        /// A missing element gives an empty string rather than null, so string properties filled
        /// from it are never null.
        /// </summary>
        static string GetInnerText(XmlNode src, string xpath)
        {
            XmlElement element = src.SelectSingleNode(xpath) as XmlElement;
            if (element != null)
            {
                return element.InnerText;
            }
            return string.Empty;
        }

        /// <summary>
        /// A missing element and unparsable text both give 0, since TryParse leaves val at 0 on
        /// failure.
        /// </summary>
        static int GetInnerInt(XmlNode src, string xpath)
        {
            int val = 0;
            XmlElement element = src.SelectSingleNode(xpath) as XmlElement;
            if (element != null)
            {
                int.TryParse(element.InnerText, out val);
            }
            return val;
        }

        /// <summary>
        /// XPaths are rooted at a status element, so a document with another root yields empty
        /// strings, state 0 and no interfaces.
        /// </summary>
        public static DeviceStatus FromStream(Stream str)
        {
            using(XmlReader reader = XmlReader.Create(str, new XmlReaderSettings()))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                DeviceStatus status = new DeviceStatus();
                status.Name = GetInnerText(doc, "status/device_name");
                status.DesignName = GetInnerText(doc, "status/design/pretty_name");
                // state_code is cast straight to EngineState, so a number with no matching member
                // is kept as that raw value.
                status.EngineState = (EngineState)GetInnerInt(doc, "status/design/state_code");
                status.StatusPretty = GetInnerText(doc, "status/design/state_pretty");
                
                // A missing or empty id_mode leaves IsId null, which makes GetDeviceStatus query
                // cgi-bin/id_mode; otherwise only "on" means true.
                var id = GetInnerText(doc, "status/id_mode");
                if (string.IsNullOrEmpty(id))
                {
                    status.IsId = null;
                }
                else
                {
                    status.IsId = (id == "on");
                }

                // A device reporting Idle shows no design name, even if the XML carried one.
                if (status.StatusPretty == "Idle")
                {
                    status.DesignName = string.Empty;
                }
                status.Uptime = GetInnerText(doc, "status/design/uptime");
                status.FirmwareVersion = GetInnerText(doc, "status/firmware_version");
                status.RedundancyState = GetInnerText(doc, "status/design/redundancy_state");

                var docIfs = doc.SelectNodes("status/network_interfaces/network_interface").OfType<XmlElement>();
                foreach(XmlElement xmlIf in docIfs)
                {
                    DeviceInterface netIf = new DeviceInterface();
                    netIf.Name = GetInnerText(xmlIf, "name");
                    netIf.MacAddress = GetInnerText(xmlIf, "mac_address");
                    netIf.Address = GetInnerText(xmlIf, "address");
                    netIf.NetMask = GetInnerText(xmlIf, "mask");
                    netIf.Gateway = GetInnerText(xmlIf, "gateway");
                    // IsUp is true only for the exact text "UP".
                    netIf.IsUp = GetInnerText(xmlIf, "link") == "UP";
                    netIf.LLDPChassis = GetInnerText(xmlIf, "chassis");
                    netIf.LLDPPort = GetInnerText(xmlIf, "port");
                    netIf.LLDPVLAN = GetInnerText(xmlIf, "vlan");
                    netIf.LinkSpeed = GetInnerText(xmlIf, "link_speed");

                    // Added to the backing collection because Interfaces exposes it only as
                    // IEnumerable.
                    status._Interfaces.Add(netIf);
                }

                return status;
            }
        }

        #region INotifyPropChanged

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion

        string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        string _FirmwareVersion;
        public string FirmwareVersion
        {
            get { return _FirmwareVersion; }
            set
            {
                _FirmwareVersion = value;
                OnPropertyChanged("FirmwareVersion");
            }
        }

        string _DesignName;
        public string DesignName
        {
            get { return _DesignName; }
            set
            {
                _DesignName = value;
                OnPropertyChanged("DesignName");
            }
        }

        string _Uptime;
        public string Uptime
        {
            get { return _Uptime; }
            set
            {
                _Uptime = value;
                OnPropertyChanged("Uptime");
            }
        }

        string _StatusPretty;
        public string StatusPretty
        {
            get { return _StatusPretty; }
            set
            {
                _StatusPretty = value;
                OnPropertyChanged("StatusPretty");
                // StatusString is computed from this property, so its change is announced too.
                OnPropertyChanged("StatusString");
            }
        }

        /// <summary>
        /// Computed on each read: StatusPretty "Running" with RedundancyState "Primary" gives "(
        /// Running : Primary )", and with no redundancy state it gives "( Running )".
        /// </summary>
        public string StatusString
        {
            get
            {
                if (!string.IsNullOrEmpty(RedundancyState))
                {
                    return string.Format("( {0} : {1} )", StatusPretty, RedundancyState);
                }
                return string.Format("( {0} )", StatusPretty);
            }
        }

        string _RedundancyState;
        public string RedundancyState
        {
            get { return _RedundancyState; }
            set
            {
                _RedundancyState = value;
                OnPropertyChanged("RedundancyState");
                OnPropertyChanged("StatusString");
            }
        }

        EngineState _EngineState;
        public EngineState EngineState
        {
            get { return _EngineState; }
            set
            {
                _EngineState = value;
                OnPropertyChanged("EngineState");
            }
        }

        bool? _IsId;
        /// <summary>
        /// Reads and writes of _IsId go through this lock. The setter raises PropertyChanged
        /// outside the lock and only when the value changed, so assigning the same value is silent.
        /// </summary>
        object _IdLock = new object();
        public bool? IsId
        {
            get
            {
                lock (_IdLock)
                {
                    return _IsId;
                }
            }
            set
            {
                bool changed = false;
                lock (_IdLock)
                {
                    if (_IsId != value)
                    {
                        _IsId = value;
                        changed = true;
                    }
                }
                if (changed)
                    OnPropertyChanged("IsId");
            }
        }

        /// <summary>
        /// Handed out typed as IEnumerable, but the object is still the ObservableCollection, so
        /// WPF bindings see additions.
        /// </summary>
        ObservableCollection<DeviceInterface> _Interfaces = new ObservableCollection<DeviceInterface>();
        public IEnumerable<DeviceInterface> Interfaces
        {
            get { return _Interfaces; }
        }
    }

    /// <summary>
    /// One network interface from the status XML; each LLDP setter also announces LLDPInfo, which
    /// is built from those values.
    /// </summary>
    public class DeviceInterface : INotifyPropertyChanged
    {
        #region INotifyPropChanged

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion

        string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        string _MacAddress;
        public string MacAddress
        {
            get { return _MacAddress; }
            set
            {
                _MacAddress = value;
                OnPropertyChanged("MacAddress");
            }
        }

        string _Address;
        public string Address
        {
            get { return _Address; }
            set
            {
                _Address = value;
                OnPropertyChanged("Address");
            }
        }

        string _NetMask;
        public string NetMask
        { 
            get { return _NetMask; }
            set
            {
                _NetMask = value;
                OnPropertyChanged("NetMask");
            }
        }

        string _Gateway;
        public string Gateway
        {
            get { return _Gateway; }
            set
            {
                _Gateway = value;
                OnPropertyChanged("Gateway");
            }
        }

        /// <summary>
        /// Unlike most setters here, this one raises PropertyChanged only when the value changes.
        /// </summary>
        bool _IsUp;
        public bool IsUp
        {
            get { return _IsUp; }
            set
            {
                if (_IsUp != value)
                {
                    _IsUp = value;
                    OnPropertyChanged("IsUp");
                }
            }
        }

        string _LinkSpeed;
        public string LinkSpeed
        {
            get { return _LinkSpeed; }
            set
            {
                _LinkSpeed = value;
                OnPropertyChanged("LinkSpeed");
            }
        }

        string _LLDPChassis;
        public string LLDPChassis
        {
            get { return _LLDPChassis; }
            set
            {
                _LLDPChassis = value;
                OnPropertyChanged("LLDPChassis");
                OnPropertyChanged("LLDPInfo");
            }
        }

        string _LLDPPort;
        public string LLDPPort
        {
            get { return _LLDPPort; }
            set
            {
                _LLDPPort = value;
                OnPropertyChanged("LLDPPort");
                OnPropertyChanged("LLDPInfo");
            }
        }

        string _LLDPVLAN;
        public string LLDPVLAN
        {
            get { return _LLDPVLAN; }
            set
            {
                _LLDPVLAN = value;
                OnPropertyChanged("LLDPVLAN");
                OnPropertyChanged("LLDPInfo");
            }
        }

        /// <summary>
        /// Joins only the non-empty parts: chassis "sw1", port "p2" and VLAN "10" give "sw1 : on p2
        /// ( VLAN : 10 )". With all three empty, the result is an empty string.
        /// </summary>
        public string LLDPInfo
        {
            get
            {
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(LLDPChassis))
                {
                    sb.AppendFormat("{0} : on ", LLDPChassis);
                }
                if (!string.IsNullOrEmpty(LLDPPort))
                {
                    sb.Append(LLDPPort);
                }
                if (!string.IsNullOrEmpty(LLDPVLAN))
                {
                    sb.AppendFormat(" ( VLAN : {0} )", LLDPVLAN);
                }

                return sb.ToString();
            }
        }
    }
}
