/*
 * Models a device's network settings for editing: host name, DNS, and per-interface addressing and
 * static routes, read from and written to the device's network configuration XML. FromStream
 * parses the XML, fills live values such as dynamic addresses and link state from a DeviceInfo
 * status, and only then turns on dirty tracking. After that, a HostName change sets IsNameDirty,
 * and changes to other settings, to interface properties or to route lists set IsNetDirty;
 * properties marked IgnoreChange are skipped. ToStream writes the same layout back, and the
 * indexer supplies host-name validation messages for data binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Net;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Reflection;
using TALDEZA.LanviNix.Discovery;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    /// <summary>
    /// One static route entry; the three strings are stored as given, with no validation, and every
    /// set raises PropertyChanged.
    /// </summary>
    public class NetworkStaticRoute : INotifyPropertyChanged
    {
        string _IpAddress;
        string _NetMask;
        string _Gateway;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public string IpAddress
        {
            get
            {
                return _IpAddress;
            }
            set
            {
                _IpAddress = value;
                OnPropertyChanged("IpAddress");
            }
        }

        public string NetMask
        {
            get
            {
                return _NetMask;
            }
            set
            {
                _NetMask = value;
                OnPropertyChanged("NetMask");
            }
        }

        public string Gateway
        {
            get
            {
                return _Gateway;
            }
            set
            {
                _Gateway = value;
                OnPropertyChanged("Gateway");
            }
        }
    }

    public class NetworkConfiguration : INotifyPropertyChanged, IDataErrorInfo
    {
        private CommunicationMethod _commMethod = new CommunicationMethod();
        private bool _IsNameDirty;
        private bool _IsNetDirty;
        /// <summary>
        /// Dirty tracking stays off until FromStream sets this flag, so building the object from
        /// XML never marks it dirty.
        /// </summary>
        private bool _IsActive;

        /// <summary>
        /// IsNameDirty and IsNetDirty raise PropertyChanged directly rather than through
        /// OnPropertyChanged, so setting them never feeds back into CheckDirty; IsNameDirty raises
        /// on every set, IsNetDirty only on a real change.
        /// </summary>
        [IgnoreChange]
        public bool IsNameDirty
        {
            get
            {
                return _IsNameDirty;
            }
            set
            {
                _IsNameDirty = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNameDirty)));
            }
        }

        [IgnoreChange]
        public bool IsNetDirty
        {
            get
            {
                return _IsNetDirty;
            }
            set
            {
                if (_IsNetDirty != value)
                {
                    _IsNetDirty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNetDirty)));
                }
            }
        }

        [IgnoreChange]
        public CommunicationMethod CommMethod
        {
            get
            {
                return _commMethod;
            }
            set
            {
                // Also announces LicensingUrl and NetworkServicesUrl because both derive from the
                // method; nothing is raised when the new value is equal by the != test.
                if(_commMethod != value)
                {
                    _commMethod = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CommMethod)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicensingUrl)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NetworkServicesUrl)));
                }
            }
        }

        [IgnoreChange]
        public string LicensingUrl
        {
            get
            {
                // Both URLs are empty strings while the method is invalid; a valid method yields
                // its root URI here and its network-services path below.
                if (CommMethod.IsValid)
                {
                    return CommMethod.MakeUri("").ToString();
                }
                return "";
            }
        }

        [IgnoreChange]
        public string NetworkServicesUrl
        {
            get
            {
                if (CommMethod.IsValid)
                {
                    return CommMethod.MakeUri("network-services").ToString();
                }
                return "";
            }
        }

        /// <summary>
        /// Copies live state from a status reading into the interfaces matched by Name. A null
        /// Status leaves everything unchanged, including CommMethod, and interfaces with no match
        /// are skipped. Every interface field written here is IgnoreChange, so a refresh does not
        /// mark the configuration dirty.
        /// </summary>
        public void UpdateDynamicIps(DeviceInfo info)
        {
            if (info.Status != null)
            {
                CommMethod = info.CommMethod;
                for (int i = 0; i < Interfaces.Count; ++i)
                {
                    var nif = Interfaces[i];
                    var sif = info.Status.Interfaces.FirstOrDefault(
                        (s) => s.Name == nif.Name);
                    if (sif != null)
                    {
                        // Dynamic values are filled only for interfaces in Auto mode; other
                        // interfaces keep the dynamic values they already had.
                        if (nif.Mode == InterfaceMode.Auto)
                        {
                            nif.DynamicAddress = sif.Address;
                            nif.DynamicMask = sif.NetMask;
                            nif.DynamicGateway = sif.Gateway;
                        }
                        nif.MacAddress = sif.MacAddress;
                        nif.IsUp = sif.IsUp;
                        nif.Location = sif.LLDPInfo;
                    }

                }
            }
        }

        /// <summary>
        /// Returns the text of the first node matching xpath, or null when nothing matches or the
        /// match is not an element.
        /// </summary>
        private static string GetInnerText(XmlNode src, string xpath)
        {
            var e = src.SelectSingleNode(xpath) as XmlElement;
            if (e != null)
            {
                return e.InnerText;
            }
            return null;
        }
        public static Uri GetUri(CommunicationMethod commMethod)
        {
            return commMethod.MakeUri("cgi-bin/network_configuration_xml");

        }
        /// <summary>
        /// Parses the network_configuration document into a new instance. Missing elements read as
        /// null. enable_dns and operate_with_any_poe_pse count as true only for the exact text
        /// "true", and any mode other than auto or static, including a missing one, becomes Off.
        /// </summary>
        public static NetworkConfiguration FromStream(Stream str, DeviceInfo info)
        {
            using (XmlReader r = XmlReader.Create(str, new XmlReaderSettings()))
            {
                var doc = new XmlDocument();
                doc.Load(r);
                var ret = new NetworkConfiguration();
                ret.HostName = GetInnerText(doc, "network_configuration/hostname");
                ret.PrimaryDns = GetInnerText(doc, "network_configuration/primary_dns");
                ret.SecondaryDns = GetInnerText(doc, "network_configuration/secondary_dns");
                ret.IsDnsEnabled = GetInnerText(doc, "network_configuration/enable_dns") == "true";
                var ifs = doc.SelectNodes("network_configuration/interface").OfType<XmlElement>();
                foreach (var xif in ifs)
                {
                    Interface iface = new Interface();
                    iface.Name = GetInnerText(xif, "name");
                    // The static setters reject text that does not parse as an IP address. For
                    // example, "abc" is stored as an empty string with no event, while a missing
                    // element (null) on a new interface equals the unset field and leaves it null.
                    iface.StaticAddress = GetInnerText(xif, "address");
                    iface.StaticMask = GetInnerText(xif, "netmask");
                    // The interface's default_route element fills StaticGateway, while each
                    // route's own route element fills that route's Gateway.
                    iface.StaticGateway = GetInnerText(xif, "default_route");
                    var routes = xif.SelectNodes("route").OfType<XmlElement>();
                    foreach (var rt in routes)
                    {
                        iface.Routes.Add(new NetworkStaticRoute
                        {
                            IpAddress = GetInnerText(rt, "address"),
                            NetMask = GetInnerText(rt, "netmask"),
                            Gateway = GetInnerText(rt, "route")
                        });
                    }

                    if (GetInnerText(xif, "operate_with_any_poe_pse") == "true")
                    {
                        iface.IsOperateWithAnyPoEPSE = true;
                    }
                    else
                    {
                        iface.IsOperateWithAnyPoEPSE = false;
                    }

                    var mode = GetInnerText(xif, "mode");
                    if (mode == "auto")
                    {
                        iface.Mode = InterfaceMode.Auto;
                    }
                    else if (mode == "static")
                    {
                        iface.Mode = InterfaceMode.Static;
                    }
                    else
                    {
                        iface.Mode = InterfaceMode.Off;
                    }
                    ret.Interfaces.Add(iface);
                    // Hooks change handlers on the interfaces loaded so far; property events from
                    // them only count once _IsActive is set below.
                    ret.SetUpWatch();
                }

                // Runs after all interfaces exist, so each one can be matched by Name against the
                // status.
                ret.UpdateDynamicIps(info);

                // The dirty flags are cleared and tracking is enabled last, so the load itself
                // leaves the object clean.
                ret.IsNameDirty = false;
                ret.IsNetDirty = false;
                ret._IsActive = true;
                return ret;
            }
        }

        /// <summary>
        /// Writes the XML form read by FromStream. Address, netmask and default_route are written
        /// only in Static mode, default_route only when non-empty; routes are written in every
        /// mode. A failed write is printed and thrown again, so no partial document is sent.
        /// </summary>
        public void ToStream(Stream stream)
        {
            try
            {
                // XmlWriterSettings.CloseOutput stays false, so disposing the writer flushes the
                // document but leaves the caller's stream open.
                using (XmlWriter w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = System.Text.Encoding.UTF8 }))
                {
                    w.WriteStartElement("network_configuration");
                    w.WriteElementString("hostname", this.HostName);
                    w.WriteElementString("enable_dns", this.IsDnsEnabled ? "true" : "false");
                    w.WriteElementString("primary_dns", this.PrimaryDns);
                    w.WriteElementString("secondary_dns", this.SecondaryDns);
                    foreach (var iface in this.Interfaces)
                    {
                        w.WriteStartElement("interface");
                        w.WriteElementString("name", iface.Name);
                        w.WriteElementString("operate_with_any_poe_pse", iface.IsOperateWithAnyPoEPSE ? "true" : "false");
                        switch (iface.Mode)
                        {
                            case InterfaceMode.Auto:
                                w.WriteElementString("mode", "auto");
                                break;

                            case InterfaceMode.Static:
                                w.WriteElementString("mode", "static");
                                w.WriteElementString("address", iface.StaticAddress);
                                w.WriteElementString("netmask", iface.StaticMask);
                                if (!string.IsNullOrEmpty(iface.StaticGateway))
                                {
                                    w.WriteElementString("default_route", iface.StaticGateway);
                                }
                                break;

                            // Off and any unrecognised mode both write off, matching FromStream's
                            // fallback when reading.
                            case InterfaceMode.Off:
                            default:
                                w.WriteElementString("mode", "off");
                                break;
                        }

                        foreach (var route in iface.Routes)
                        {
                            w.WriteStartElement("route");
                            w.WriteElementString("address", route.IpAddress);
                            w.WriteElementString("netmask", route.NetMask);
                            w.WriteElementString("route", route.Gateway);
                            w.WriteEndElement();// route
                        }

                        w.WriteEndElement(); // interface
                    }
                    w.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Connects each interface's PropertyChanged to CheckDirty, which looks the property up on
        /// the interface's own type. Any change to an interface's route collection sets IsNetDirty
        /// directly, without the _IsActive check.
        /// </summary>
        private void SetUpWatch()
        {
            foreach (var nif in Interfaces)
            {
                nif.PropertyChanged += new PropertyChangedEventHandler((s, e) =>
                {
                    CheckDirty(s.GetType(), e.PropertyName);
                });
                var routes = new ObservableCollectionWatcher<NetworkStaticRoute> { Collection = nif.Routes };
                routes.CollectionChanged += new ObservableCollectionWatcher<NetworkStaticRoute>.CollectionChangedHandler((s) =>
                {
                    IsNetDirty = true;
                });
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event first, then records the change as dirty.
        /// </summary>
        protected void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
            CheckDirty(this.GetType(), prop);
        }

        /// <summary>
        /// Reflection decides which changes count. A property marked IgnoreChange is skipped,
        /// HostName sets IsNameDirty, and any other name, including one the type does not declare,
        /// sets IsNetDirty. For example, an interface Mode change sets IsNetDirty, while a
        /// DynamicAddress change is ignored.
        /// </summary>
        private void CheckDirty(Type type, string prop)
        {
            if(_IsActive)
            {
                var propInfo = type.GetProperty(prop);
                if (propInfo != null && System.Attribute.GetCustomAttribute(propInfo, typeof(IgnoreChange)) != null)
                {
                    return;
                }

                if(prop == "HostName")
                {
                    IsNameDirty = true;
                }
                else
                {
                    IsNetDirty = true;
                }
            }
        }

        string _HostName;
        bool _IsDnsEnabled;
        string _PrimaryDns;
        string _SecondaryDns;

        public string HostName
        {
            get
            {
                return _HostName;
            }
            set
            {
                // HostName raises only on a real change, whereas the DNS setters below raise, and
                // so mark dirty, even when the same value is set again.
                if (_HostName != value)
                {
                    _HostName = value;
                    OnPropertyChanged("HostName");
                }
            }
        }

        public bool IsDnsEnabled
        {
            get
            {
                return _IsDnsEnabled;
            }
            set
            {
                _IsDnsEnabled = value;
                OnPropertyChanged("IsDnsEnabled");
            }
        }

        public string PrimaryDns
        {
            get
            {
                return _PrimaryDns;
            }
            set
            {
                _PrimaryDns = value;
                OnPropertyChanged("PrimaryDns");
            }
        }

        public string SecondaryDns
        {
            get
            {
                return _SecondaryDns;
            }
            set
            {
                _SecondaryDns = value;
                OnPropertyChanged("SecondaryDns");
            }
        }

        List<Interface> _Interfaces = new List<Interface>();
        public List<Interface> Interfaces
        {
            get
            {
                return _Interfaces;
            }
        }

        /// <summary>
        /// Matches any character outside letters, digits and the hyphen; a single match is enough
        /// to reject the name.
        /// </summary>
        private static Regex _HostNameRegex = new Regex("[^a-zA-Z0-9-]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public string Error
        {
            // No object-level error is reported; only the indexer returns messages.
            get { return null; }
        }

        /// <summary>
        /// Checks run in order and the first failure is returned. A null name passes; then come
        /// empty, over 63 characters, a leading or trailing hyphen, and finally any other
        /// character. For example, "-lab" returns the leading-hyphen message, while a 63-character
        /// name passes the length check. Every other property name gets null.
        /// </summary>
        public string this[string name]
        {
            get
            {
                if (name == "HostName")
                {
                    if (this.HostName == null) return null;
                    if (this.HostName.Length == 0) return "Name cannot be empty";
                    if (this.HostName.Length > 63) return "Name must be less than 63 characters";
                    if (this.HostName[0] == '-') return "Name cannot start with '-'";
                    if (this.HostName[this.HostName.Length - 1] == '-') return "Name cannot end with '-'";
                    if (_HostNameRegex.IsMatch(this.HostName)) return "Name can only contain a-z, 0-9 and the hyphen";
                }
                return null;
            }
        }
    }

    /// <summary>
    /// One network interface. Its mode, static addresses and routes are the saved settings; the
    /// live values filled from device status are marked IgnoreChange, so they do not mark the
    /// configuration dirty.
    /// </summary>
    public class Interface : INotifyPropertyChanged
    {
        string _Name;
        InterfaceMode _Mode;
        string _StaticAddress;
        string _StaticMask;
        string _StaticGateway;
        string _DynamicAddress;
        string _DynamicMask;
        string _DynamicGateway;
        string _MacAddress;
        string _Location;
        bool _IsUp;
        bool _IsOperateWithAnyPoEPSE;
        ObservableCollection<NetworkStaticRoute> _Routes = new ObservableCollection<NetworkStaticRoute>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        public InterfaceMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                // Mode raises on every set, so reassigning the same mode still marks the
                // configuration dirty once tracking is active.
                _Mode = value;
                OnPropertyChanged("Mode");
            }
        }

        public string StaticAddress
        {
            get
            {
                return _StaticAddress;
            }
            set
            {
                // Only text that IPAddress.TryParse accepts is stored and announced. Anything else
                // becomes an empty string without an event, so the rejected edit marks nothing
                // dirty.
                if (_StaticAddress != value)
                {
                    IPAddress addr;
                    if (IPAddress.TryParse(value, out addr))
                    {
                        _StaticAddress = value;
                        OnPropertyChanged("StaticAddress");
                    }
                    else
                    {
                        _StaticAddress = "";
                    }
                }
            }
        }

        public string StaticMask
        {
            get
            {
                return _StaticMask;
            }
            set
            {
                // Same rule as StaticAddress.
                if (_StaticMask != value)
                {
                    IPAddress addr;
                    if (IPAddress.TryParse(value, out addr))
                    {

                        _StaticMask = value;
                        OnPropertyChanged("StaticMask");
                    }
                    else
                    {
                        _StaticMask = "";
                    }
                }
            }
        }

        public string StaticGateway
        {
            get
            {
                return _StaticGateway;
            }
            set
            {
                // Same rule as StaticAddress; an empty or null gateway is then left out by
                // ToStream.
                if (_StaticGateway != value)
                {
                    IPAddress addr;
                    if (IPAddress.TryParse(value, out addr))
                    {
                        _StaticGateway = value;
                        OnPropertyChanged("StaticGateway");
                    }
                    else
                    {
                        _StaticGateway = "";
                    }
                }
            }
        }


        [IgnoreChange]
        public string DynamicAddress
        {
            get
            {
                return _DynamicAddress;
            }
            set
            {
                _DynamicAddress = value;
                OnPropertyChanged("DynamicAddress");
            }
        }

        [IgnoreChange]
        public string DynamicMask
        {
            get
            {
                return _DynamicMask;
            }
            set
            {
                _DynamicMask = value;
                OnPropertyChanged("DynamicMask");
            }
        }

        [IgnoreChange]
        public string DynamicGateway
        {
            get
            {
                return _DynamicGateway;
            }
            set
            {
                _DynamicGateway = value;
                OnPropertyChanged("DynamicGateway");
            }
        }

        [IgnoreChange]
        public string MacAddress
        {
            get
            {
                return _MacAddress;
            }
            set
            {
                _MacAddress = value;
                OnPropertyChanged("MacAddress");
            }
        }

        [IgnoreChange]
        public string Location
        {
            get
            {
                return _Location;
            }
            set
            {
                _Location = value;
                OnPropertyChanged("Location");
            }
        }

        [IgnoreChange]
        public bool IsUp
        {
            get
            {
                return _IsUp;
            }
            set
            {
                _IsUp = value;
                OnPropertyChanged("IsUp");
            }
        }

        public bool IsOperateWithAnyPoEPSE
        {
            get
            {
                return _IsOperateWithAnyPoEPSE;
            }
            set
            {
                _IsOperateWithAnyPoEPSE = value;
                OnPropertyChanged("IsOperateWithAnyPoEPSE");
            }
        }

        public ObservableCollection<NetworkStaticRoute> Routes
        {
            // This collection instance is never replaced here, so the watcher attached in
            // SetUpWatch keeps seeing its adds and removes.
            get
            {
                return _Routes;
            }
        }
    }
}
