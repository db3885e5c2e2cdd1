/*
 * Shows a device's name and a link for opening its web configuration page, and offers static
 * helpers that save and restore window placement in a preferences file under the local application
 * data folder. Setting the DeviceInfo dependency property recomputes the cached URL and the shown
 * name when the device identity or its address list changes, and sets the link text from the
 * device type. The click handler only checks that a URL is cached, then rebuilds the URL from the
 * current device and passes it to Process.Start if it uses http or https.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;

    /// <summary>
    /// Interaction logic for HyperlinkConfigurationEditor.xaml
    /// </summary>
    public partial class HyperlinkConfigurationEditor : UserControl
    {
        /// <summary>
        /// Settings object shared by every instance and by both static helpers.
        /// </summary>
        static TALDEZA.Common.Settings _Settings = new Common.Settings();
        static bool _SettingsLoaded = false;

        #region DependencyProperty

        public static DependencyProperty DeviceInfoProperty = DependencyProperty.Register("DeviceInfo",
            typeof(DeviceInfo), typeof(HyperlinkConfigurationEditor), new PropertyMetadata(OnDeviceInfoChange));

        public DeviceInfo DeviceInfo
        {
            get { return GetValue(DeviceInfoProperty) as DeviceInfo; }
            set { SetValue(DeviceInfoProperty, value); }
        }

        static string SettingsPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\TALDEZA\Q-Sys Configurator\"; }
        }

        static string SettingsFile
        {
            get { return SettingsPath + @"Prefs.xml"; }
        }

        public static void SaveWindowState(Window window)
        {
            try
            {
                // The directory is created first so Save can write Prefs.xml on first use; any
                // failure is swallowed.
                System.IO.Directory.CreateDirectory(SettingsPath);
                _Settings.SaveWindowState(window);
                _Settings.Save(SettingsFile);
            }
            catch (Exception)
            {
            }
        }

        public static void LoadWindowState(Window window)
        {
            try
            {
                if (!_SettingsLoaded)
                {
                    _Settings.Load(SettingsFile);
                    // Set only after Load succeeds; a failed load also skips restoring and is
                    // tried again on the next call.
                    _SettingsLoaded = true;
                }
                _Settings.RestoreWindowState(window);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region CoreManager Hyperlink

        /// <summary>
        /// Static callback registered in the property metadata; it forwards the new and old values
        /// to the instance method.
        /// </summary>
        private static void OnDeviceInfoChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as HyperlinkConfigurationEditor).OnDeviceInfoChange(e.NewValue as DeviceInfo, e.OldValue as DeviceInfo);
        }

        private string _url = "";
        public HyperlinkConfigurationEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True for an absolute URI of any scheme; null or relative text gives false.
        /// </summary>
        private static bool IsAbsoluteUrl(string url)
        {
            System.Uri result;
            return System.Uri.TryCreate(url, UriKind.Absolute, out result);
        }

        /// <summary>
        /// Narrows IsAbsoluteUrl to http and https, the only schemes that OpenCoreManagerWindow
        /// launches.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            System.Uri result;
            return System.Uri.TryCreate(url, UriKind.Absolute, out result)
                && (result.Scheme == System.Uri.UriSchemeHttp || result.Scheme == System.Uri.UriSchemeHttps);
        }

        /// <summary>
        /// When a new DeviceInfo is set.
        /// </summary>
        /// <param name="newInfo"></param>
        /// <param name="oldInfo"></param>
        private void OnDeviceInfoChange(DeviceInfo newInfo, DeviceInfo oldInfo)
        {
            // URL and name are recomputed only for a new device, a changed Id or a changed IP list
            // (order matters); otherwise, and when the device is cleared, _url keeps its value.
            if (newInfo != null && (oldInfo == null || (DeviceInfo.Id != oldInfo.Id) || !DeviceInfo.Ips.SequenceEqual(oldInfo.Ips)))
            {
                // An absolute WebConfigurationAddress is used as is; otherwise a valid
                // communication method builds the URL. With neither, the name is blanked while
                // _url stays unchanged.
                if (IsAbsoluteUrl(DeviceInfo.WebConfigurationAddress))
                {
                    _url = DeviceInfo.WebConfigurationAddress;
                    deviceNameTxt.Text = DeviceInfo.Name;
                }
                else if (DeviceInfo.CommMethod != null && DeviceInfo.CommMethod.IsValid)
                {
                    _url = GetConfigurationUrl(DeviceInfo);
                    deviceNameTxt.Text = DeviceInfo.Name;
                }
                else
                {
                    deviceNameTxt.Text = "";
                }
            }
            // The link text depends only on the device type and is reset on every change,
            // including when the device is cleared.
            if (newInfo != null && newInfo.DeviceType == DeviceType.DeterminedCore)
            {
                txtOpenConfigPage.Text = @"Open Core Manager";
            }
            else
            {
                txtOpenConfigPage.Text = @"Open Configuration Page";
            }

        }

        /// <summary>
        /// Returns empty when the communication method is missing or invalid, even if the address
        /// is already absolute; otherwise a relative address is made absolute through MakeUri.
        /// </summary>
        public static string GetConfigurationUrl(DeviceInfo info)
        {
            string result = "";
            string ws = info.WebConfigurationAddress;
            if (info.CommMethod != null && info.CommMethod.IsValid)
            {
                if (!IsAbsoluteUrl(ws))
                {
                    ws = info.CommMethod.MakeUri(ws).AbsoluteUri;
                }
                result = ws;
            }
            return result;
        }

        private void hyperCoreManagerClick(object sender, RequestNavigateEventArgs e)
        {
            // _url serves only as a gate; the URL actually opened is rebuilt from the current
            // DeviceInfo.
            if (!string.IsNullOrEmpty(_url))
            {
                OpenCoreManagerWindow(this.DeviceInfo);
            }
        }

        private static void OpenCoreManagerWindow(DeviceInfo info)
        {
            try
            {
                string url = "";
                if (IsAbsoluteUrl(info.WebConfigurationAddress))
                {
                    url = info.WebConfigurationAddress;
                }
                else
                {
                    url = GetConfigurationUrl(info);
                }
                // An empty result or any scheme other than http or https does nothing, and
                // exceptions from Process.Start are swallowed.
                if (!string.IsNullOrEmpty(url) && IsWebUrl(url))
                {
                    Process.Start(new ProcessStartInfo(url));
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Strips every run of characters outside ASCII letters, digits and underscore, so "Core-1
        /// A!" becomes "Core1A"; a null input throws from Regex.Replace.
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            return Regex.Replace(str, "[^a-zA-Z0-9_]+", "", RegexOptions.Compiled);
        }
        #endregion
    }
}
