/*
 * Shows a device's web configuration page in an embedded EO.WebBrowser WebView and surrounds it
 * with device actions. Setting the DeviceInfo dependency property runs OnDeviceInfoChange, which
 * shows a loading message, resolves a communication method when the current one is invalid, builds
 * a cache-busting URL and points the WebView at it under a lock. The WebView's navigation, header,
 * load and credential events switch between the browser host (eob) and the errorMessage text. The
 * _firstAuthTry, _user and _password fields they share decide which credentials are offered. Other
 * handlers download logs, reboot, set time, change security, confirm network changes and add
 * feature keys, while CanClose, IsDirty and SaveWeb call script functions in the loaded page;
 * AddKeyDialog checks a typed feature key against a hardware id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System.Threading.Tasks;
using TALDEZA.LanviNixComponents;
using System.Windows.Threading;
using TALDEZA.LanviNix.Discovery;
using EO.WebBrowser;
using System.Runtime.CompilerServices;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public partial class WebConfigurationEditor : UserControl
    {
        /// <summary>
        /// Set only while OnSecurity's modal dialog is open, and cleared to null once it returns.
        /// </summary>
        DeviceSecurityDialog _DeviceSecurityDialog;
        /// <summary>
        /// Replaced whenever Runtime_Exception rebuilds the browser, so handlers should not hold on
        /// to an old instance.
        /// </summary>
        private WebView _webView;
        /// <summary>
        /// Guards the URL build and assignment in OnDeviceInfoChange so that overlapping device
        /// changes set Url one at a time.
        /// </summary>
        private object _webviewlocker = new object();
        // This DependencyProperty stores this control's DeviceInfo
        public static RoutedUICommand AddKey = new System.Windows.Input.RoutedUICommand("Add Key", "Add Key", typeof(WebConfigurationEditor));
        /// <summary>
        /// The change callback fires on every new DeviceInfo reference; the instance handler then
        /// filters out changes that keep the same Id and IP list.
        /// </summary>
        public static DependencyProperty DeviceInfoProperty = DependencyProperty.Register("DeviceInfo", typeof(DeviceInfo), typeof(WebConfigurationEditor), new PropertyMetadata(OnDeviceInfoChange));
        /// <summary>
        /// Ends with CRLF so that NetChangeMessage, when both are appended, starts on its own line.
        /// </summary>
        private static string NameChangeMessage = "  • Changing the device's name will cause it to stop running its current Design.\r\n";
        private static string NetChangeMessage = "  • Changing the network settings of an interface will cause the audio, video, and control connections of that interface to be lost.";

        /// <summary>
        /// Passes only the old value; the new one is read back through the DeviceInfo wrapper.
        /// </summary>
        private static void OnDeviceInfoChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as WebConfigurationEditor).OnDeviceInfoChange(e.OldValue as DeviceInfo);
        }

        // A route has been added, so create an empty route for the new one
        private void OnRouteAdd(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext must be the Interface itself; any other context
            // makes the click do nothing.
            if ((sender as FrameworkElement).DataContext is Interface iface)
                iface.Routes.Add(new NetworkStaticRoute { });
        }

        // A route has been deleted, so delete it from the list
        private void OnRouteDelete(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox rl && rl.DataContext is Interface iface)
            {
                // The selection is copied to an array first, because removing routes while
                // enumerating SelectedItems directly would change that collection mid-loop.
                var deleting = rl.SelectedItems.OfType<NetworkStaticRoute>().ToArray();

                foreach (var route in deleting)
                    iface.Routes.Remove(route);
            }
        }

        // Build the warning shown before a device configuration update
        private string GetApplyWarningMessage(DeviceInfo info)
        {
            var sb = new StringBuilder();

            // Bullets are added only when a design is named and the engine is running; otherwise
            // the prompt has a blank body between its header and the question.
            if (!string.IsNullOrEmpty(info.Status.DesignName) && info.Status.EngineState == EngineState.Run)
            {
                if (info.NetworkConfig.IsNameDirty)
                    sb.Append(NameChangeMessage);

                if (info.NetworkConfig.IsNetDirty)
                    sb.Append(NetChangeMessage);
            }

            // For example, a running device with only IsNetDirty set gets the header, then the
            // network bullet, then the question.
            return $"Changes have been made to '{info.Name}'s network configuration.\r\n\r\n{sb}\r\n\r\nAre you sure you want to apply changes?";
        }

        // Ask the user to confirm a device configuration update
        async Task<bool> ShowDialog(DeviceInfo info)
        {
            // Short-circuits, so no message box appears for a null info or when neither flag is
            // set, and the method returns false.
            if (info != null && (info.NetworkConfig.IsNetDirty || info.NetworkConfig.IsNameDirty) &&
                MessageBox.Show(GetApplyWarningMessage(info), "Apply Changes?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                // Both dirty flags are cleared before Send is awaited, so they stay cleared even
                // if the send does not complete.
                info.NetworkConfig.IsNetDirty = false;
                info.NetworkConfig.IsNameDirty = false;
                await info.Send();
                return true;
            }

            // A false result makes OnOk reload the configuration, discarding unconfirmed edits.
            return false;
        }

        /// <summary>
        /// Produces a one-line text of the device name and both dirty flags, or "null" when there
        /// is no device.
        /// </summary>
        private string DescribeDirtyState(DeviceInfo info)
        {
            if (info == null)
                return "null";

            return $"info {info.Name} net {info.NetworkConfig.IsNetDirty} name {info.NetworkConfig.IsNameDirty}";
        }

        /// <summary>
        /// True until the first 401 for the current device; reset on each device change.
        /// </summary>
        bool _firstAuthTry = true;
        /// <summary>
        /// Together with _user, these are the credentials wb_NeedCredentials hands to the browser
        /// when _user is not cleared.
        /// </summary>
        string _password = "";
        string _user = "admin";
        // When we get a new DeviceInfo, update the control
        private async Task OnDeviceInfoChange(DeviceInfo oldInfo)
        {
            // Update the control if this is a new device (ID) or if IP list has changed
            if (DeviceInfo != null && (oldInfo == null || DeviceInfo.Id != oldInfo.Id || !DeviceInfo.Ips.SequenceEqual(oldInfo.Ips)))
            {
                // UI elements are touched through the Dispatcher; awaiting the operation waits
                // until the loading message is in place before the URL work starts.
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    eob.Visibility = Visibility.Hidden;
                    if (DeviceInfo != null)
                    {
                        errorMessage.Text = string.Format("Loading configuration for {0}.", DeviceInfo.Id);
                    }
                    errorMessage.Visibility = Visibility.Visible;
                }));

                // A new device restarts the 401 sequence in _webView_AfterReceiveHeaders from its
                // first step.
                _firstAuthTry = true;
                // Only an existing but invalid CommMethod is replaced; a null CommMethod is left
                // as it is.
                if (DeviceInfo.CommMethod != null && !DeviceInfo.CommMethod.IsValid)
                {
                    DeviceInfo.CommMethod = await Util.BestCommunicationMethodAsync(DeviceInfo.Ips, DeviceInfo.HasSecureWebServer);
                }

                lock (_webviewlocker)
                {
                    // A relative WebConfigurationAddress is resolved against the device's
                    // communication method to get an absolute URI.
                    String webUrl = DeviceInfo.WebConfigurationAddress;
                    if (!IsAbsoluteUrl(webUrl))
                    {
                        webUrl = DeviceInfo.CommMethod.MakeUri(webUrl).AbsoluteUri;
                    }

                    // Appends the current UTC file time so each load has a unique URL:
                    // "setup?tab=2" becomes "setup?tab=2&time=<n>", and "setup" becomes
                    // "setup?time=<n>".
                    if (webUrl.Contains("?"))
                    {
                        webUrl = webUrl + "&time=" + DateTime.Now.ToFileTimeUtc();
                    }
                    else
                    {
                        webUrl = webUrl + "?time=" + DateTime.Now.ToFileTimeUtc();
                    }

                    // Setting Url starts navigation, which raises BeforeNavigate and then
                    // LoadCompleted or LoadFailed.
                    _webView.Url = webUrl;
                }
            }
        }

        /// <summary>This Determines if a url is relative or absolute</summary>
        private bool IsAbsoluteUrl(string url)
        {
            // Relative paths such as "config/index.html" fail TryCreate with UriKind.Absolute and
            // return false.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri _);
        }

        // When the OK button is clicked, save the configuration
        private async void OnOk(object sender, EventArgs e)
        {
            // Captured once so that the dialog and the reload act on the same device even if the
            // property changes during the await.
            DeviceInfo info = DeviceInfo;
            if (!await ShowDialog(info))
                info?.Get(); // Re-load configuration
        }

        // Property wrapper for the DeviceInfo dependency property
        public DeviceInfo DeviceInfo
        {
            // Returns null when the stored value is not a DeviceInfo.
            get { return GetValue(DeviceInfoProperty) as DeviceInfo; }
            set { SetValue(DeviceInfoProperty, value); }
        }

        public WebConfigurationEditor()
        {
            InitializeComponent();

            // A runtime exception from the browser library leads to the current WebView being
            // disposed and rebuilt.
            EO.Base.Runtime.Exception += Runtime_Exception;

            SetUpBrowser();
        }

        private void SetUpBrowser()
        {
            // Builds a fresh WebView, wires every event handler used by this control, attaches it
            // to the eob host and sets the user agent; Runtime_Exception calls it again after
            // disposal.
            _webView = new WebView();
            _webView.BeforeNavigate += _webView_BeforeNavigate;
            _webView.LoadCompleted += _webView_LoadCompleted;
            _webView.LoadFailed += _webView_LoadFailed;
            _webView.ConsoleMessage += _webView_ConsoleMessage;
            _webView.AfterReceiveHeaders += _webView_AfterReceiveHeaders;
            _webView.NewWindow += WebView_NewWindow;
            _webView.CertificateError += WebView_CertificateError;
            // Context menu handling is shared with WebViewer's static handler.
            _webView.BeforeContextMenu += WebViewer.WebView_BeforeContextMenu;
            this.eob.WebView = _webView;
            // eob.WebView is the same _webView just assigned, so both console handlers run on each
            // message.
            eob.WebView.ConsoleMessage += new ConsoleMessageHandler(WebView_ConsoleMessage);
            eob.WebView.NeedCredentials += new NeedCredentialsHandler(wb_NeedCredentials);

            // The user-agent string ends with this assembly's version.
            _webView.CustomUserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/49.0.2623.28 Safari/537.36 QSChrome/" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Any certificate error blocks the page, which then reaches the load-failed path.
        /// </summary>
        private void WebView_CertificateError(object sender, CertificateErrorEventArgs e)
        {
            // Reject the error certificate and stop loading target URL.
            e.Cancel();
        }

        private void WebView_NewWindow(object sender, NewWindowEventArgs e)
        {
            // Open requested web pages in the system browser instead of a new window
            if (Uri.TryCreate(e.TargetUrl, UriKind.Absolute, out Uri target) &&
                (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                System.Diagnostics.Process.Start(e.TargetUrl);
            // Always refused, so no second browser window opens inside the app; targets that are
            // not http or https are dropped without opening anything.
            e.Accepted = false;
        }

        private void _webView_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // Only error-level messages are checked; a page error saying "$ is not defined"
            // reloads the page once per such message.
            if (e.Severity == ConsoleMessageSeverity.Error)
            {
                if (e.Message.Contains("$ is not defined"))
                {
                    _webView.Reload(true);
                }
            }
        }

        /// <summary>
        /// The message is written to the console, the view is disposed and replaced; the new view
        /// has no Url until the next qualifying DeviceInfo change.
        /// </summary>
        private void Runtime_Exception(object sender, EO.Base.ExceptionEventArgs e)
        {
            Console.Write(e.ErrorException.Message);
            _webView?.Dispose();
            _webView = null;
            SetUpBrowser();
        }

        private void _webView_BeforeNavigate(object sender, BeforeNavigateEventArgs e)
        {
            // Every navigation hides the browser and shows the loading text until LoadCompleted or
            // LoadFailed switches it back.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                eob.Visibility = Visibility.Hidden;
                if (DeviceInfo != null)
                {
                    errorMessage.Text = string.Format("Loading configuration for {0}.", DeviceInfo.Id);
                }
                errorMessage.Visibility = Visibility.Visible;
            }));
        }

        private void _webView_LoadFailed(object sender, LoadFailedEventArgs e)
        {
            // The error text is the device's NoContentMessage followed by the load error code in
            // parentheses.
            eob.Visibility = Visibility.Hidden;
            errorMessage.Text = string.Format("{0}\r\n({1})", DeviceInfo.NoContentMessage, e.ErrorCode);
            errorMessage.Visibility = Visibility.Visible;
        }
        private void _webView_AfterReceiveHeaders(object sender, ResponseEventArgs e)
        {
            // Successive 401 responses step through this sequence: the first resets to the default
            // user and clears _firstAuthTry, and any later one clears _user so wb_NeedCredentials
            // stops auto-answering and can show the login dialog.
            if (e.Response.StatusCode == 401 && _firstAuthTry == true)
            {
                // First authentication failure: try the default user with an empty password
                _firstAuthTry = false;
                _user = "admin";
                _password = "";
            }
            else if (e.Response.StatusCode == 401 && _firstAuthTry == false)
            {
                // We are trying to access the web interface after entering an empty password, 
                // This is an authentication error
                _user = "";
                _password = "";
            }

        }

        private void _webView_LoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            // A final status of 401 keeps the browser hidden with an authentication message; every
            // other status shows the page and collapses the message.
            if (e.HttpStatusCode == 401)
            {
                eob.Visibility = Visibility.Hidden;
                errorMessage.Text = string.Format("Authentication failed for configuration of \"{0}\" ({1})", 
                    DeviceInfo.Id, 
                    e.HttpStatusCode);
                errorMessage.Visibility = Visibility.Visible;
            }
            else
            {
                eob.Visibility = Visibility.Visible;
                errorMessage.Text = "";
                errorMessage.Visibility = Visibility.Collapsed;
            }
        }

        private void WebView_ConsoleMessage(object sender, EO.WebBrowser.ConsoleMessageEventArgs e)
        {
        }
        private void wb_NeedCredentials(object sender, EO.WebBrowser.NeedCredentialsEventArgs e)
        {
            // While a user name is held, the stored pair is sent without prompting on every
            // challenge.
            if (_user != "")
            {
                e.Continue(_user, _password);
                return;
            }

            // The dialog is shown only when Retries equals 1; on other retry counts with a cleared
            // user, neither Continue nor a prompt happens.
            if (e.Retries == 1)
            {
                string idString = "";
                // The dialog receives the device id when there is one, otherwise an empty string.
                if (DeviceInfo != null && DeviceInfo.Id != null)
                {
                    idString = DeviceInfo.Id;
                }
                WebAuthenticationDialog dialog = new WebAuthenticationDialog(idString);
                dialog.Owner = Application.Current.MainWindow;
                // If the dialog is cancelled, Continue is not called and the stored credentials
                // stay cleared.
                if (dialog.ShowDialog() == true)
                {
                    _user = dialog.Username;
                    _password = dialog.Password;
                    e.Continue(_user, _password);
                }
            }
        }
        public bool IsDirty
        {
            get
            {
                try
                {
                    // Calls the page's isDirty() script; any script error or non-bool result is
                    // caught and read as false, so a page without that function counts as clean.
                    return (bool)eob.WebView.EvalScript("isDirty();");
                }
                catch (Exception e)
                {
                    return false;
                }
            }
        }

        public bool SaveWeb()
        {
            try
            {
                // Calls the page's save() script; failures and non-bool results return false,
                // which CanClose uses to keep the view open.
                return (bool)eob.WebView.EvalScript("save();");
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Prevents a new status request from starting while a previous tick's request is still
        /// awaiting.
        /// </summary>
        bool _ConfigRequestOutstanding = false;
        DispatcherTimer _ConfigTimer = new DispatcherTimer();
        // Get an updated status for the device
        private async void _ConfigTimer_Tick(object sender, EventArgs e)
        {
            // Avoid overlapping status requests
            if (!_ConfigRequestOutstanding)
            {
                // Set before the first await, so a tick raised during that await sees true and
                // skips.
                _ConfigRequestOutstanding = true;

                // Capture this because if we use DeviceInfo directly it may be null on the way out
                DeviceInfo device = DeviceInfo;
                // A null device skips the request but still clears the outstanding flag below.
                if (device != null)
                {
#pragma warning disable CS0168
                    try
                    {
                        // When we are first connected to a device, the communication method may not be known yet
                        if (!device.CommMethod.IsValid)
                            device.CommMethod = await Util.BestCommunicationMethodAsync(device.Ips, device.HasSecureWebServer);

                        // Status is fetched only once a valid method is known; the new status is
                        // then used to refresh the dynamic IP addresses.
                        if (device.CommMethod.IsValid)
                        {
                            device.Status = await DeviceStatus.GetDeviceStatus(device.CommMethod);
                            device.NetworkConfig.UpdateDynamicIps(device);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Something wrong with either getting status or configuration, so reset CommMethod
                        device.CommMethod = new CommunicationMethod();
                    }
                }

                // Reached after both success and the caught failure, so the next tick can start
                // another request; after a failure the reset CommMethod is resolved again on that
                // tick.
                _ConfigRequestOutstanding = false;
            }
        }


        private async void OnLog(object sender, RoutedEventArgs e)
        {
            if (DeviceInfo != null)
            {
                // The default file name is the device id followed by the local time in
                // yyyy-MM-ddTHHmmss format.
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    AddExtension = true,
                    FileName = string.Format("{0}-{1:yyyy-MM-ddTHHmmss}", DeviceInfo.Id, DateTime.Now),
                    Filter = "Q-Sys Log Archives (*.qsyslog)|*.qsyslog|All Files (*.*)|*.*"
                };

                if (sfd.ShowDialog() == true)
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    try
                    {
                        using (var wc = new WebClient())
                        {
                            // Credentials are sent only when the device has a password, always
                            // with the fixed admin user name.
                            if (string.IsNullOrEmpty(DeviceInfo.Password) == false)
                            {
                                wc.Credentials = new NetworkCredential("admin", DeviceInfo.Password);
                            }
                            Uri url = DeviceInfo.CommMethod.MakeUri("cgi-bin/system_state");
                            // The archive is downloaded straight into the file the user picked.
                            await wc.DownloadFileTaskAsync(url, sfd.FileName);
                        }

                        Mouse.OverrideCursor = null;
                    }
                    catch (Exception ex)
                    {
                        // A failed download deletes the possibly partial file; the wait cursor is
                        // restored on both the success and failure paths.
                        File.Delete(sfd.FileName);

                        Mouse.OverrideCursor = null;

                        MessageBox.Show(string.Format("Log Download Error : {0}", ex.Message), "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void OnTime(object sender, RoutedEventArgs e)
        {

            // The modal time dialog gets the device's password and communication method, and the
            // click is marked handled.
            DeviceTimeDialog dialog = new DeviceTimeDialog();
            dialog.Owner = Window.GetWindow(this);
            dialog.Password = DeviceInfo.Password;
            dialog.CommMethod = DeviceInfo.CommMethod;
            dialog.ShowDialog();
            e.Handled = true;
        }

        private async void OnReboot(object sender, RoutedEventArgs e)
        {
            if (DeviceInfo != null && DeviceInfo.Name != null)
            {
                // The reboot request is sent only after a Yes; the response body is ignored, and
                // any exception is shown as an error box.
                if (MessageBox.Show(string.Format("Are you sure you want to reboot '{0}'?", DeviceInfo.Name), "Reboot Device", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            // Same credential rule as OnLog: the admin user is used only when a
                            // password is set.
                            if (string.IsNullOrEmpty(DeviceInfo.Password) == false)
                            {
                                wc.Credentials = new NetworkCredential("admin", DeviceInfo.Password);
                            }

                            Uri url = DeviceInfo.CommMethod.MakeUri("cgi-bin/device-reboot");
                            await wc.DownloadStringTaskAsync(url);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Reboot Error : {0}", ex.Message), "Reboot Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void OnSecurity(object sender, RoutedEventArgs e)
        {
            if (DeviceInfo != null && DeviceInfo.Name != null)
            {
                // The dialog starts with the current password and communication method.
                _DeviceSecurityDialog = new DeviceSecurityDialog
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false,
                    CommMethod = DeviceInfo.CommMethod,
                    CurrentPassword = DeviceInfo.Password
                };

                var result = _DeviceSecurityDialog.ShowDialog();

                // refresh the device on OK
                if (result == true)
                {
                    // On OK the new password is stored before Get, so the reload and later
                    // requests use it.
                    DeviceInfo.Password = _DeviceSecurityDialog.Password.Password;
                    DeviceInfo.Get();
                }
                _DeviceSecurityDialog = null;
            }
            else
            {
                // Shown when there is no device or it has no name.
                MessageBox.Show("discovery issue", "???", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree from fe until a DataContext is an Interface; returns null at
        /// the root or when a parent is not a FrameworkElement.
        /// </summary>
        private Interface GetInterface(FrameworkElement fe)
        {
            if (fe != null)
            {
                if (fe.DataContext is Interface iface)
                    return iface;

                return GetInterface(VisualTreeHelper.GetParent(fe) as FrameworkElement);
            }

            return null;
        }

        #region Window Close Handling
        // Called by Close() to decide whether the view is dirty
        public bool CanClose()
        {
            // Yes returns the result of SaveWeb, Cancel keeps the view open, and No falls through
            // and closes without saving.
            bool web = IsDirty;

            if (web)
            {
                var result = MessageBox.Show("Do you want to apply these changes?", "Apply Changes?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    // A failed save keeps the view open with its changes.
                    return SaveWeb();
                }
                else if (result == MessageBoxResult.Cancel)
                    return false;
            }

            return true; // Allow window to close if no changes
        }
        #endregion

        private void RouteDelete(object sender, RoutedEventArgs e)
        {
            // The route comes from the clicked element's own DataContext, while the Interface is
            // found by GetInterface walking up from that same element.
            var route = (sender as FrameworkElement).DataContext as NetworkStaticRoute;
            var iface = GetInterface(sender as FrameworkElement);

            if (route != null && iface != null)
                iface.Routes.Remove(route);

            // Marked handled whether or not a route was removed.
            e.Handled = true;
        }

        private void Id_Click(object sender, RoutedEventArgs e)
        {
            // Delegates the identify toggle to DeviceInfo.
            DeviceInfo.ToggleId();
        }

        private void DeleteSecondaryDNS(object sender, RoutedEventArgs e)
        {
            // Setting the entry to null clears the secondary DNS server from the configuration.
            DeviceInfo.NetworkConfig.SecondaryDns = null;
        }

        private void DeletePrimaryDNS(object sender, RoutedEventArgs e)
        {
            // Setting the entry to null clears the primary DNS server.
            DeviceInfo.NetworkConfig.PrimaryDns = null;
        }

        private void AddKey_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The device's hardware id is passed in so the dialog can reject keys meant for other
            // hardware; only a confirmed dialog adds the key.
            var win = new AddKeyDialog
            {
                Owner = Window.GetWindow(this),
                HardwareId = DeviceInfo.HardwareId,
            };

            if (win.ShowDialog() == true)
                DeviceInfo.AddFeatureKey(win.Key);
        }
    }

    /// <summary>
    /// Interaction logic for AddKeyDialog.xaml
    /// </summary>
    public partial class AddKeyDialog : Window
    {
        /// <summary>
        /// KeyChanged compares parsed keys against this value.
        /// </summary>
        public static DependencyProperty HardwareIdProperty = DependencyProperty.Register("HardwareId", typeof(string), typeof(AddKeyDialog));
        public string HardwareId
        {
            get { return GetValue(HardwareIdProperty) as string; }
            set { SetValue(HardwareIdProperty, value); }
        }

        /// <summary>
        /// Static change callback for KeyProperty; forwards to the instance method.
        /// </summary>
        public static void KeyChanged(object sender, DependencyPropertyChangedEventArgs e)
        { (sender as AddKeyDialog).KeyChanged(); }

        private void KeyChanged()
        {
            // After a successful parse, the key's hardware prefix must match HardwareId with its
            // first two characters skipped; for example, "XY12345" is compared as "12345", which
            // starts with "123".
            if (Keys.ParseFeatureKey(Key, out string hardware, out string type, out string action, out uint count))
            {
                // When HardwareId has two or fewer characters, Message and IsValid keep their
                // previous values.
                if (HardwareId.Length > 2)
                {
                    if (HardwareId.Substring(2).StartsWith(hardware))
                    {
                        // A count of zero is left out of the message, so only type and action are
                        // shown.
                        Message = count == 0 ? $"{type} {action}" : $"{type} {action} {count}";
                        IsValid = true;
                    }
                    else
                    {
                        Message = $"Key not for this hardware : '{hardware}...'";
                        IsValid = false;
                    }
                }
            }
            else
            {
                Message = "Invalid key";
                IsValid = false;
            }
        }

        /// <summary>
        /// Registered with KeyChanged, so every edit of the key re-runs validation.
        /// </summary>
        public static DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(string), typeof(AddKeyDialog), new PropertyMetadata(KeyChanged));
        public string Key
        {
            get { return GetValue(KeyProperty) as string; }
            set { SetValue(KeyProperty, value); }
        }

        public static DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(AddKeyDialog));
        public string Message
        {
            get { return GetValue(MessageProperty) as string; }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Not given metadata, so it starts false until a key validates.
        /// </summary>
        public static DependencyProperty IsValidProperty = DependencyProperty.Register("IsValid", typeof(bool), typeof(AddKeyDialog));
        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }

        public AddKeyDialog()
        {
            InitializeComponent();
            // Makes the dialog its own binding source for Key, Message, IsValid and HardwareId.
            DataContext = this;
        }

        protected void OnOk(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true makes the caller's ShowDialog return true, which
            // AddKey_Executed checks before adding the key.
            DialogResult = true;
            Close();
        }
    }
}
