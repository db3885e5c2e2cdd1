/*
 * Holds one discovered device's identity, addresses, status and settings as a bindable object that
 * raises PropertyChanged for a view. Get first finds a working communication method from Ips if
 * the current one is not valid. It then runs GetConfig to download the network configuration and
 * GetFeatures to read the operation mode, hardware id and feature keys. Send uploads the
 * configuration and any changed operation mode, then starts Get to refresh. Every request uses a
 * WebClient from GetWebClient, which carries admin credentials when Password is set; a 401 reply
 * sets IsPasswordRequired instead of an error text. ErrorMessage carries both progress text and
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Windows;
using TALDEZA.LanviNix.Discovery;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    /// <summary>
    /// Most setters raise PropertyChanged only when the value really changes, but several
    /// (HardwareId, Features, Password, ErrorMessage, Status, Cards) raise it on every assignment.
    /// </summary>
    public class DeviceInfo : System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// The Value strings are what the device's operation_mode endpoint returns and accepts.
        /// GetFeatures matches the trimmed reply against Value, and Send sends Value back as the
        /// mode query.
        /// </summary>
        public DeviceInfo()
        {
            this.AllOperationModes = new List<CoreOperationMode> { 
                    new CoreOperationMode() { Title = "Core 510i", Value = "normal" },
                    new CoreOperationMode() { Title = "I/O-510i", Value = "peripheral" },
                };
            OnPropertyChanged("AllOperationModes");
        }


        #region properties

        /// <summary>
        /// Plain auto-property: setting it raises no PropertyChanged, so a bound view won't see the
        /// change.
        /// </summary>
        public bool IsUpdating { get; set; }

        private List<CoreOperationMode> _allOperationModes;

        public List<CoreOperationMode> AllOperationModes
        {
            get { return _allOperationModes; }
            set
            {
                if (_allOperationModes != value)
                {
                    _allOperationModes = value;
                    OnPropertyChanged("AllOperationModes");
                }
            }

        }

        /// <summary>
        /// This is an exact, case-sensitive match on the two part numbers. It is computed on each
        /// read and raises no notification, so a binding does not refresh when PartNumber changes.
        /// GetFeatures and Send skip all mode requests when this is false.
        /// </summary>
        public bool HasOperationMode { get { return PartNumber == "Core 510i" || PartNumber == "I/O-510i" ; } }

        private CoreOperationMode _OperationMode;
        public CoreOperationMode OperationMode
        {
            get
            {
                return _OperationMode;
            }
            set
            {
                // Null is ignored, so an unknown mode reported by the device leaves the previous
                // selection in place. Only a change away from an existing mode marks it dirty. For
                // example, the first read sets "normal" with no dirty flag; the user then picks
                // "peripheral" and the flag becomes true.
                if ( value != null && _OperationMode != value)
                {
                    if (_OperationMode != null) {
                        IsOperationModeDirty = true;
                    }
                    _OperationMode = value;
                    OnPropertyChanged("OperationMode");
                }
            }
        }

        private bool _IsOperationModeDirty;
        [IgnoreChange]
        public bool IsOperationModeDirty
        {
            get
            {
                return _IsOperationModeDirty;
            }
            set
            {
                if (_IsOperationModeDirty != value)
                {
                    _IsOperationModeDirty = value;
                    OnPropertyChanged("IsOperationModeDirty");
                }
            }
        }

        private string _HardwareId;
        [IgnoreChange]
        public string HardwareId
        {
            get
            {
                return _HardwareId;
            }
            set
            {
                _HardwareId = value;
                OnPropertyChanged("HardwareId");
            }
        }

        private string _Features;
        [IgnoreChange]
        public string Features
        {
            get
            {
                return _Features;
            }
            set
            {
                _Features = value;
                OnPropertyChanged("Features");
            }
        }

        private string _webConfigurationAddress = "";
        public string WebConfigurationAddress
        {
            get
            {
                return _webConfigurationAddress;
            }
            set
            {
                if (_webConfigurationAddress != value)
                {
                    _webConfigurationAddress = value;
                    OnPropertyChanged("WebConfigurationAddress");
                }
            }
        }

        /// <summary>
        /// Returns InnerXml rather than InnerText, so entities stay escaped and any child markup is
        /// included. A missing child yields "", which callers treat like an empty value.
        /// </summary>
        private string GetInnerText(XmlElement parent, string path)
        {
            var node = parent.SelectSingleNode(path) as XmlElement;
            if (node == null)
            {
                return "";
            }
            return node.InnerXml;
        }

        /// <summary>
        /// The operation mode request runs before the CommMethod.IsValid check and for any device
        /// type with a matching part number. Everything after it (hardware id and feature keys)
        /// runs only for Core devices. An invalid CommMethod at that point throws ArgumentException
        /// carrying NoContentMessage.
        /// </summary>
        public async Task GetFeatures()
        {
            if (HasOperationMode)
            {
                if (this.PartNumber == "Core 510i" || this.PartNumber == "I/O-510i")
                {
                    string opmoderesponse;
                    // This client is disposed by the using block before the client for the feature
                    // requests is created.
                    using (var opmodeClient = GetWebClient())
                    {
                        opmoderesponse = await opmodeClient.DownloadStringTaskAsync(
                        CommMethod.MakeUri("cgi-bin/operation_mode"));
                    }
                    // chop off the trailing \r\n
                    var opmode = opmoderesponse.Trim();

                    // If the reply matches no Value, FirstOrDefault gives null and the setter
                    // keeps the old mode. The dirty flag is cleared either way, because what the
                    // device just reported is now the baseline for Send.
                    this.OperationMode = AllOperationModes.FirstOrDefault<CoreOperationMode>(x => x.Value == opmode);
                    this.IsOperationModeDirty = false;
                }
            }

            if (this.DeviceType != DeviceType.Core) return;
            if (!CommMethod.IsValid)
            {
                throw new ArgumentException(NoContentMessage);
            }
            // This client is not in a using block. Wc_DownloadStringCompleted unhooks itself and
            // disposes the client when the completed event fires. The same client is then used for
            // the feature XML download.
            WebClient wc = GetWebClient();
            wc.DownloadStringCompleted += Wc_DownloadStringCompleted;
            // Stored untrimmed, unlike the operation mode reply.
            HardwareId = await wc.DownloadStringTaskAsync(CommMethod.MakeUri("cgi-bin/hardware_id"));

            var doc = new XmlDocument();
            var uri = CommMethod.MakeUri("cgi-bin/feature_keys_xml");
            // Loading from bytes lets XmlDocument take the encoding from the document itself.
            using (MemoryStream ms = new MemoryStream(await wc.DownloadDataTaskAsync(uri)))
            {
                doc.Load(ms);
            }
            List<string> newValues = new List<string>();
            // Keeps only entries whose valid child is "1" and whose feature and value children are
            // both non-empty. PlayerChannels (matched case-insensitively) still needs a non-empty
            // value, but it shows extra instead. Example: feature PlayerChannels, value 1, extra
            // 16 gives "PlayerChannels = 16"; any other name gives "name = value".
            foreach (XmlElement ele in doc.SelectNodes("/features/feature").OfType<XmlElement>())
            {
                var name = GetInnerText(ele, "feature");
                var value = GetInnerText(ele, "value");
                var xtra = GetInnerText(ele, "extra");
                if (GetInnerText(ele, "valid") == "1" && !String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(value))
                {
                    if (name.Equals("PlayerChannels", StringComparison.CurrentCultureIgnoreCase))
                    {
                        newValues.Add($"{name} = {xtra}");
                        continue;
                    }
                    newValues.Add(string.Format("{0} = {1}", name, value));
                }
            }
            // Replaces the whole list each call, and becomes "" when no entry qualifies.
            Features = string.Join(", ", newValues);
        }

        /// <summary>
        /// Unhooks before disposing so the client holds no reference back to this instance. The
        /// other completed-event handlers below follow the same pattern for their own event.
        /// </summary>
        private void Wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            WebClient wc;
            if ((wc = sender as WebClient) != null)
            {
                wc.DownloadStringCompleted -= Wc_DownloadStringCompleted;
                wc.Dispose();
            }
        }

        private string _Password;
        public string Password
        {
            get
            {
                return _Password;

            }
            set
            {
                // Only clients created after this assignment carry the new credentials.
                _Password = value;
                OnPropertyChanged("Password");
            }
        }

        private string _ErrorMessage;
        /// <summary>
        /// Also used for progress text such as "Setting network settings...". It is set to null
        /// after a full success.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;

            }
            set
            {
                _ErrorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        private bool _IsPasswordRequired;
        /// <summary>
        /// Get sets this to true when a request fails with 401, and back to false after a full
        /// successful read.
        /// </summary>
        public bool IsPasswordRequired
        {
            get
            {
                return _IsPasswordRequired;

            }
            set
            {
                _IsPasswordRequired = value;
                OnPropertyChanged("IsPasswordRequired");
            }
        }


        /// <summary>
        /// Identity rests on Id alone, compared case-insensitively, so two instances found on
        /// different discovery passes for the same device are equal. An instance with a null Id
        /// equals nothing, not even itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is DeviceInfo && this.Id != null &&
                this.Id.Equals((obj as DeviceInfo).Id, StringComparison.InvariantCultureIgnoreCase);
        }


        /// <summary>
        /// Uses the same invariant case-insensitive comparer as Equals, so equal instances hash
        /// alike. A null Id falls back to the object hash, which fits Equals never matching such an
        /// instance.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Id == null)
                return base.GetHashCode();
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.Id);
        }

        #endregion

        #region methods

        /// <summary>
        /// The user name is fixed as admin. With a null or empty Password no credentials are
        /// attached. Callers own the returned client and must dispose it.
        /// </summary>
        private WebClient GetWebClient()
        {
            WebClient wc = new WebClient();
            if (!string.IsNullOrEmpty(Password))
            {
                wc.Credentials = new NetworkCredential("admin", Password);
            }
            return wc;
        }

        /// <summary>
        /// Status must be non-null before this is called. The new ID state is shown before the
        /// request is made and put back if the request throws; the exception is then rethrown. A
        /// null IsId counts as off. For example, null gives isId false, so IsId becomes true and
        /// "mode=on" or {"on":true} is sent. An empty WebConfigurationAddress selects the cgi-bin
        /// endpoint, and any other value selects the JSON endpoint.
        /// </summary>
        public async Task ToggleId()
        {
            if (string.IsNullOrEmpty(this.WebConfigurationAddress))
            {
                using (WebClient wc = GetWebClient())
                {
                    // UriBuilder is used so the mode can go in the query string. The request is an
                    // upload with an empty body.
                    var uri = this.CommMethod.UriBuilder("cgi-bin/id_mode");
                    bool isId = Status.IsId == true;

                    //I decided to use '==true' because it may be null or false.
                    Status.IsId = !isId;
                    uri.Query = isId ? "mode=off" : "mode=on";
                    try
                    {
                        await wc.UploadStringTaskAsync(uri.Uri, "");
                    }
                    catch
                    {
                        // A refused or failed request puts the shown state back.
                        Status.IsId = isId;
                        throw;
                    }
                    Status.IsId = !isId;
                }
            }
            else
            {
                using(WebClient wc = GetWebClient())
                {
                    // The JSON body carries the new state, not the current one.
                    var uri = this.CommMethod.MakeUri("taldeza-api/id-mode");
                    bool isId = Status.IsId == true;

                    //I decided to use '==true' because it may be null or false.
                    Status.IsId = !isId;
                    string data = "{ \"on\":true }";
                    if (isId)
                    {
                        data = "{ \"on\":false }";
                    }

                    try
                    {
                        await wc.UploadStringTaskAsync(uri, data);
                    }
                    catch
                    {
                        Status.IsId = isId;
                        throw;
                    }
                    Status.IsId = !isId;
                }
            }
        }

        /// <summary>
        /// The key is percent-escaped into a form body; for example "a b+c" becomes
        /// "key=a%20b%2Bc". The reply is read as XML, and a fault element under HTML/BODY (the path
        /// is case-sensitive) is shown in a message box. A code of 0 shows no icon and any other
        /// code shows the error icon. Bad XML or a non-numeric code is caught and reported. A
        /// failed upload propagates, so GetFeatures is then not reached.
        /// </summary>
        public async Task AddFeatureKey(string key)
        {
            using (WebClient wc = GetWebClient())
            {
                var uri = CommMethod.MakeUri("/cgi-bin/feature_key_add");
                string data = "key=" + Uri.EscapeDataString(key);
                // The header is added to this client only, so later requests are unaffected.
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                string res = await wc.UploadStringTaskAsync(uri, "POST", data);
                Console.WriteLine("AddFeatureKey res : '{0}'", res);
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(res);

                    XmlElement ele;
                    if ((ele = doc.SelectSingleNode("HTML/BODY/fault") as XmlElement) != null)
                    {
                        int code = int.Parse(ele.GetAttribute("code"));
                        string pretty = ele.GetAttribute("pretty");
                        string extra = ele.GetAttribute("extra");
                        MessageBox.Show(string.Format("{0}\r\n\r\n{1}", extra, pretty), "Result", MessageBoxButton.OK, ((code == 0) ? MessageBoxImage.None : MessageBoxImage.Error));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Error parsing response : {0}", ex.Message));
                }
                // Runs even when a fault was reported, so Features shows the keys the device now
                // holds.
                await GetFeatures();
            }
        }

        /// <summary>
        /// Errors are not thrown; they are written to ErrorMessage. The network configuration goes
        /// first, so if that upload fails the operation mode is not sent.
        /// </summary>
        public async Task Send()
        {
            try
            {
                ErrorMessage = "Setting network settings...";

                // Disposed by Wc_UploadDataCompleted when its completed event fires, not by a
                // using block.
                var wc = GetWebClient();
                wc.UploadDataCompleted += Wc_UploadDataCompleted;
                using (MemoryStream ms = new MemoryStream())
                {
                    NetworkConfig.ToStream(ms);
                    await wc.UploadDataTaskAsync(NetworkConfiguration.GetUri(CommMethod), ms.ToArray());
                }
                // Sends the mode only when the user changed it since the last read from the
                // device.
                if (HasOperationMode && this.OperationMode != null && this.IsOperationModeDirty)
                {
                    var wc2 = GetWebClient();
                    wc2.DownloadStringCompleted += Wc2_DownloadStringCompleted;
                    // The mode travels as a query on a GET, for example mode=peripheral.
                    var uri = CommMethod.UriBuilder("cgi-bin/operation_mode");
                    uri.Query = $"mode={OperationMode.Value}";
                    
                    await wc2.DownloadStringTaskAsync(uri.Uri);
                }
                // Get handles its own exceptions, so its task is not awaited here. The progress
                // text Get sets before its first await is replaced by the null on the next line,
                // and its later results reach ErrorMessage after that.
                Get();
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        private void Wc2_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            WebClient wc;
            if ((wc = sender as WebClient) != null)
            {
                wc.DownloadStringCompleted -= Wc2_DownloadStringCompleted;
                wc.Dispose();
            }
        }

        private void Wc_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            WebClient wc;
            if ((wc = sender as WebClient) != null)
            {
                wc.UploadDataCompleted -= Wc_UploadDataCompleted;
                wc.Dispose();
            }
        }

        /// <summary>
        /// True only for a WebException whose response is an HTTP 401. Failures with no response,
        /// such as a timeout or refused connection, give false.
        /// </summary>
        bool Is401(Exception ex)
        {
            var wex = ex as WebException;
            if (wex != null)
            {
                var resp = wex.Response as System.Net.HttpWebResponse;
                if (resp != null)
                {
                    return resp.StatusCode == System.Net.HttpStatusCode.Unauthorized;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts as an empty configuration, so bindings have a target before GetConfig replaces
        /// it.
        /// </summary>
        NetworkConfiguration _NetworkConfig = new NetworkConfiguration();
        public NetworkConfiguration NetworkConfig
        {
            get
            {
                return _NetworkConfig;
            }
            set
            {
                _NetworkConfig = value;
                OnPropertyChanged("NetworkConfig");
            }
        }

        /// <summary>
        /// Replaces NetworkConfig with a new object parsed from the device's reply, rather than
        /// updating the existing one. An invalid CommMethod throws ArgumentException with
        /// NoContentMessage.
        /// </summary>
        public async Task GetConfig()
        {
            if (!CommMethod.IsValid)
            {
                throw new ArgumentException(NoContentMessage);
            }
            WebClient wc = GetWebClient();
            wc.DownloadDataCompleted += Wc_DownloadDataCompleted;
            using (MemoryStream ms = new MemoryStream(await wc.DownloadDataTaskAsync(NetworkConfiguration.GetUri(CommMethod))))
            {
                NetworkConfig = NetworkConfiguration.FromStream(ms, this);
            }
        }
        private void Wc_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            WebClient wc;
            if ((wc = sender as WebClient) != null)
            {
                wc.DownloadDataCompleted -= Wc_DownloadDataCompleted;
                wc.Dispose();
            }
        }

        /// <summary>
        /// The order matters: a working communication method is found first, then the configuration
        /// is read, then the features. A 401 from any step sets IsPasswordRequired and returns with
        /// ErrorMessage left at its last progress text. Any other exception text goes to
        /// ErrorMessage.
        /// </summary>
        async public Task Get()
        {
            try
            {
                if (!CommMethod.IsValid)
                {
                    // Discovery tries the addresses in Ips, and the secure flag is true only for
                    // Core devices.
                    CommMethod = await Discovery.Util.BestCommunicationMethodAsync(this.Ips, HasSecureWebServer);
                }

                if (!CommMethod.IsValid)
                {
                    ErrorMessage = NoContentMessage;
                    return;
                }

                ErrorMessage = "Getting network settings...";
                await GetConfig();
                await GetFeatures();

                IsPasswordRequired = false;
                ErrorMessage = null;
            }
            catch (Exception ex)
            {
                if (Is401(ex))
                {
                    IsPasswordRequired = true;
                    return;
                }
                ErrorMessage = ex.Message;
            }
        }
        #endregion
        #region INotifyPropertyChanged

        public bool HasSecureWebServer
        {
            get
            {
                return DeviceType == DeviceType.Core;
            }
        }

        /// <summary>
        /// Init, Error and Ok each rewrite ErrorMessage; any other state leaves it alone. Setting
        /// the state it already has does nothing, so the message is not restored.
        /// </summary>
        private State _State;
        public State State
        {
            get
            {
                return _State;
            }
            set
            {
                if (_State != value)
                {
                    _State = value;
                    switch (_State)
                    {
                        case State.Init:
                            ErrorMessage = "Contacting device...";
                            break;
                        case State.Error:
                            ErrorMessage = NoContentMessage;
                            break;
                        case State.Ok:
                            ErrorMessage = null;
                            break;
                    }
                    OnPropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Starts as a default instance; Get checks IsValid and replaces it through discovery when
        /// needed.
        /// </summary>
        private Discovery.CommunicationMethod _commMethod = new Discovery.CommunicationMethod();

        public Discovery.CommunicationMethod CommMethod
        {
            get
            {
                return _commMethod;
            }
            set
            {
                if (_commMethod != value)
                {
                    _commMethod = value;
                    OnPropertyChanged("CommMethod");
                }
            }
        }

        private string _ErrorString;
        public string ErrorString
        {
            get
            {
                return _ErrorString;
            }
            set
            {

                if (_ErrorString != value)
                {
                    _ErrorString = value;
                    OnPropertyChanged("ErrorString");
                }
            }
        }


        public string NoContentMessage
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                var pname = Name;
                if (String.IsNullOrEmpty(pname)) pname = Id;

                sb.AppendFormat("Unable to contact device {0}.\r\n", pname);
                sb.AppendLine("Current IP Addresses are : \r\n");
                foreach (var ip in Ips)
                {
                    sb.AppendFormat("    {0}\r\n", ip);
                }
                return sb.ToString();
            }
        }

        public DeviceType DeviceType { get; set; }

        public string PartNumber { get; set; }

        /// <summary>
        /// Types not listed fall through to "???".
        /// </summary>
        public string DeviceCategory
        {
            get
            {
                switch (this.DeviceType)
                {
                    case DeviceType.Core:
                        return "Cores";
                    case DeviceType.IOFrame:
                    case DeviceType.IO1616:
                    case DeviceType.IO22:
                    case DeviceType.IOFrame8S:
                    case DeviceType.IO8Flex:
                    case DeviceType.IOUsbBridge:
					case DeviceType.IO510i:
					case DeviceType.IO110f:
						case DeviceType.NV_32_H:
						case DeviceType.NV_32_HD_DEPRECATED:
					case DeviceType.DCIO:
					case DeviceType.DCIOH:
						case DeviceType.CMS5000:
						case DeviceType.LCQLN:
                        return "I/O Devices";
                    case DeviceType.PageStation:
                        return "Page Stations";
                    case DeviceType.TSC8:
                    case DeviceType.TSC7t:
                    case DeviceType.TSC7w:
                    case DeviceType.TSC3:
                    case DeviceType.TSC47G2:
                    case DeviceType.TSC55G2:
                    case DeviceType.TSC80G2:
                    case DeviceType.TSC116G2:
                    case DeviceType.TSCG35:
                    case DeviceType.TSCG37:
                    case DeviceType.TSCG310:
                        return "Touch Screen Controllers";
                    case DeviceType.CXQAmp:
                    case DeviceType.DPAAmp:
                        return "Amplifiers";
                    case DeviceType.NetworkedCamera:
                        return "Cameras";
                }
                return "???";
            }
        }

        /// <summary>
        /// Core returns PartNumber as it is, which may be null. Page stations, amplifiers and
        /// cameras return PartNumber or "". Any type not listed shows its enum name.
        /// </summary>
        public string PrettyModel
        {
            get
            {
                switch (this.DeviceType)
                {
                    case DeviceType.Core:
                        return PartNumber;
                    case DeviceType.IOFrame:
                        return "I/O-Frame";
                    case DeviceType.IO1616:
                        return "I/O-1616";
                    case DeviceType.IOFrame8S:
                        return "I/O-Frame8S";
                    case DeviceType.IO8Flex:
                        return "I/O-8 Flex";
                    case DeviceType.IO22:
                        return "I/O-22";
                    case DeviceType.PageStation:
                    case DeviceType.CXQAmp:
                    case DeviceType.DPAAmp:
                        return PartNumber ?? "";
                    case DeviceType.TSC3:
                        return "TSC-3";
                    case DeviceType.TSC7t:
                        return "TSC-7t";
                    case DeviceType.TSC7w:
                        return "TSC-7w";
                    case DeviceType.TSC8:
                        return "TSC-8";
                    case DeviceType.TSC47G2:
                        return "TSC-47-G2";
                    case DeviceType.TSC55G2:
                        return "TSC-55-G2";
                    case DeviceType.TSC80G2:
                        return "TSC-80-G2";
                    case DeviceType.TSC116G2:
                        return "TSC-116-G2";
                    case DeviceType.TSCG35:
                        return "TSC-5-G3";
                    case DeviceType.TSCG37:
                        return "TSC-7-G3";
                    case DeviceType.TSCG310:
                        return "TSC-10-G3";
                    case DeviceType.IOUsbBridge:
                        return "I/O-USB Bridge";
                    case DeviceType.NetworkedCamera:
                        return this.PartNumber ?? "";
					case DeviceType.IO510i:
						return "I/O-510i";
					case DeviceType.IO110f:
						return "I/O-110f";
					case DeviceType.NV_32_H:
						return "NV-32-H";
					case DeviceType.NV_32_HD_DEPRECATED:
						return "NV-32-HD";
					case DeviceType.DCIO:
						return "I/O-DCIO";
					case DeviceType.DCIOH:
						return "I/O-DCIO-H";
					case DeviceType.CMS5000:
						return "I/O-CMS-5000";
					case DeviceType.LCQLN:
						return "I/O-LCQLN";
				}
                return this.DeviceType.ToString();
            }
        }

        /// <summary>
        /// The model text is put in front of Id. For Core, page station, amplifier and camera the
        /// prefix is PartNumber, and a null PartNumber gives " : id". For example, TSC8 with Id
        /// tsc-01 gives "TSC-8 : tsc-01". A type not listed shows just the Id.
        /// </summary>
        public string PrettyLabel
        {
            get
            {
                var lbl = "{0}";
                switch (this.DeviceType)
                {
                    case DeviceType.Core:
                        lbl = PartNumber + " : {0}";
                        break;
                    case DeviceType.IOFrame:
                        lbl = "I/O-Frame : {0}";
                        break;
                    case DeviceType.IO1616:
                        lbl = "I/O-1616 : {0}";
                        break;
                    case DeviceType.IOFrame8S:
                        lbl = "I/O-Frame8S : {0}";
                        break;
                    case DeviceType.IO8Flex:
                        lbl = "I/O-8 Flex : {0}";
                        break;
                    case DeviceType.IO22:
                        lbl = "I/O-22 : {0}";
                        break;
                    case DeviceType.PageStation:
                    case DeviceType.CXQAmp:
                    case DeviceType.DPAAmp:
                        lbl = PartNumber + " : {0}";
                        break;
                    case DeviceType.TSC3:
                        lbl = "TSC-3 : {0}";
                        break;
                    case DeviceType.TSC7t:
                        lbl = "TSC-7t : {0}";
                        break;
                    case DeviceType.TSC7w:
                        lbl = "TSC-7w : {0}";
                        break;
                    case DeviceType.TSC8:
                        lbl = "TSC-8 : {0}";
                        break;
                    case DeviceType.TSC47G2:
                        lbl = "TSC-47-G2 : {0}";
                        break;
                    case DeviceType.TSC55G2:
                        lbl = "TSC-55-G2 : {0}";
                        break;
                    case DeviceType.TSC80G2:
                        lbl = "TSC-80-G2 : {0}";
                        break;
                    case DeviceType.TSC116G2:
                        lbl = "TSC-116-G2 : {0}";
                        break;
                    case DeviceType.TSCG35:
                        lbl = "TSC-5-G3 : {0}";
                        break;
                    case DeviceType.TSCG37:
                        lbl = "TSC-7-G3 : {0}";
                        break;
                    case DeviceType.TSCG310:
                        lbl = "TSC-10-G3 : {0}";
                        break;
                    case DeviceType.IOUsbBridge:
                        lbl = "I/O-USB Bridge : {0}";
                        break;
                    case DeviceType.NetworkedCamera:
                        lbl = this.PartNumber + " : {0}";
                        break;
					case DeviceType.IO510i:
						lbl = "I/O-510i : {0}";
						break;
					case DeviceType.IO110f:
						lbl = "I/O-110f : {0}";
						break;
					case DeviceType.NV_32_H:
						lbl = "NV-32-H : {0}";
						break;
					case DeviceType.NV_32_HD_DEPRECATED:
						lbl = "NV-32-HD : {0}";
						break;
					case DeviceType.DCIO:
						lbl = "I/O-DCIO : {0}";
						break;
					case DeviceType.DCIOH:
						lbl = "I/O-DCIO-H : {0}";
						break;
					case DeviceType.CMS5000:
						lbl = "I/O-CMS-5000 : {0}";
						break;
					case DeviceType.LCQLN:
						lbl = "I/O-LCQLN : {0}";
						break;
				}
                return string.Format(lbl, this.Id);
            }
        }


        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Read by Get for discovery and by NoContentMessage.
        /// </summary>
        public List<string> Ips { get; set; }

        private DeviceStatus _Status;

        /// <summary>
        /// Raises the event on every assignment, with no equality check. ToggleId needs this set.
        /// </summary>
        public DeviceStatus Status
        {
            get
            {
                return _Status;
            }
            set
            {

                _Status = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Status"));
            }
        }

        private List<IOCard> _Cards;
        public List<IOCard> Cards
        {
            get
            {
                return _Cards;
            }
            set
            {
                _Cards = value;
                OnPropertyChanged("Cards");
            }
        }


        /// <summary>
        /// Raises a CommMethod change without changing the value, so bindings re-read CommMethod
        /// and anything they derive from it.
        /// </summary>
        public void RefreshImage()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("CommMethod"));
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising safe when no view has subscribed.
        /// </summary>
        private void OnPropertyChanged(string prop)
        {

            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));


        }


        #endregion
    }




}
