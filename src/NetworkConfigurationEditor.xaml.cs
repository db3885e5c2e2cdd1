/*
 * A WPF user control for editing a discovered device's network configuration and running actions
 * on it. A five-second timer runs only while the control is loaded. Each tick polls the bound
 * device's status and refreshes its dynamic IPs, first choosing a communication method if the
 * current one is not valid. When the DeviceInfo dependency property changes, the previous device's
 * unsent changes are offered for sending, and then the new device is fetched; CanClose and OnOk
 * make the same dirty check. Handlers download a log archive, reboot, set passwords and edit
 * routes and DNS entries; others open time, security and feature-key dialogs. Each uses the
 * device's current communication method and its optional admin password.
 */
using ActiproSoftware.Windows.Controls.Editors;
using Microsoft.Win32;
using TALDEZA.LanviNix.Discovery;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace TALDEZA.LanviNix.DeviceConfigurator {
  public partial class NetworkConfigurationEditor : System.Windows.Controls.UserControl, INotifyPropertyChanged {
    
    /// <summary>
    /// Polling timer, started on Loaded and stopped on Unloaded.
    /// </summary>
    private DispatcherTimer _ConfigTimer = new DispatcherTimer();

    /// <summary>
    /// Set only while the security dialog is shown, so that a device switch can close it.
    /// </summary>
    private DeviceSecurityDialog _DeviceSecurityDialog;

    /// <summary>
    /// Keeps polls from overlapping: a tick that arrives while the previous tick's awaited requests
    /// are still pending does nothing.
    /// </summary>
    private bool _ConfigRequestOutstanding = false;

    public NetworkConfigurationEditor() {
      InitializeComponent();

      _ConfigTimer.Interval = TimeSpan.FromSeconds(5);
      _ConfigTimer.Tick += new System.EventHandler(_ConfigTimer_Tick);
      
      Loaded += (s, e) => _ConfigTimer.Start();
      Unloaded += (s, e) => _ConfigTimer.Stop();
    }

    /// <summary>
    /// Static change callback registered with DeviceInfoProperty. It passes the previous value to
    /// the instance method so that device's pending changes can still be offered.
    /// </summary>
    private static void OnDeviceInfoChange(object sender, DependencyPropertyChangedEventArgs e) {
      (sender as NetworkConfigurationEditor).OnDeviceInfoChange(e.OldValue as DeviceInfo);
    }

    /// <summary>
    /// Also called directly from OnDeviceInfoChange with null arguments, which are not used.
    /// </summary>
    private async void _ConfigTimer_Tick(object sender, EventArgs e) {
      if (!_ConfigRequestOutstanding) {
        _ConfigRequestOutstanding = true;
        // Read once, so that if the device is swapped during the awaits, the results still go to
        // the device this poll started with.
        var device = DeviceInfo;
        if (device != null) {
          try {
            // some discoveries don't have a valid comm method, so we need to account for that
            if (!device.CommMethod.IsValid) {
              device.CommMethod = await Util.BestCommunicationMethodAsync(device.Ips, device.HasSecureWebServer);
            }
            if (device.CommMethod.IsValid) {
              device.Status = await DeviceStatus.GetDeviceStatus(device.CommMethod);
              device.NetworkConfig.UpdateDynamicIps(device);
            }
          } catch (Exception) {
            // On any failure the method is reset to a new CommunicationMethod; if that reads as
            // not valid, the next tick picks a method again from the device's IPs.
            device.CommMethod = new CommunicationMethod();
          }
        }
        // Reached after success and after a caught failure alike, so later ticks can poll again.
        _ConfigRequestOutstanding = false;
      }
    }

    private async void PasswordButton_Click(object sender, RoutedEventArgs e) {
      if (DeviceInfo != null) {
        // The typed password is stored before Get; if the device still reports that a password is
        // required afterwards, the entry was rejected.
        DeviceInfo.Password = _Password.Password;
        await DeviceInfo.Get();
        if (DeviceInfo.IsPasswordRequired) {
          MessageBox.Show("Invalid Password!", "Invalid Password", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    private async void OnLog(object sender, RoutedEventArgs e) {
      if (DeviceInfo != null) {
        SaveFileDialog sfd = new SaveFileDialog();
        sfd.AddExtension = true;
        // The default name is the device Id followed by a local timestamp in yyyy-MM-ddTHHmmss
        // form, which has no colons, so it is valid as a Windows file name.
        sfd.FileName = String.Format("{0}-{1:yyyy-MM-ddTHHmmss}", DeviceInfo.Id, DateTime.Now);
        sfd.Filter = "Q-Sys Log Archives (*.qsyslog)|*.qsyslog|All Files (*.*)|*.*";
        if (sfd.ShowDialog() == true) {
          Mouse.OverrideCursor = Cursors.Wait;
          try {
            using (WebClient wc = new WebClient()) {
              if (!String.IsNullOrEmpty(DeviceInfo.Password)) {
                // Credentials use a fixed admin user and are attached only when a password is set;
                // otherwise the request goes without credentials.
                wc.Credentials = new NetworkCredential("admin", DeviceInfo.Password);
              }
              var uri = DeviceInfo.CommMethod.MakeUri("cgi-bin/system_state");
              await wc.DownloadFileTaskAsync(uri, sfd.FileName);

              // The wait cursor is cleared here on success and in the catch on failure.
              Mouse.OverrideCursor = null;
            }
          } catch (Exception ex) {
            // Removes whatever file the failed download left at the chosen path.
            File.Delete(sfd.FileName);
            Mouse.OverrideCursor = null;
            MessageBox.Show(String.Format("Log Download Error : {0}", ex.Message), "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }

    /// <summary>
    /// Opens a modal time dialog with the device's password and communication method, and marks the
    /// event handled so it does not route further.
    /// </summary>
    private void OnTime(object sender, RoutedEventArgs e) {
      new DeviceTimeDialog {
        Owner = Window.GetWindow(this),
        Password = DeviceInfo.Password,
        CommMethod = DeviceInfo.CommMethod
      }.ShowDialog();
      e.Handled = true;
    }

    private async void OnReboot(object sender, RoutedEventArgs e) {
      // A device with a name is required before the confirmation is shown.
      if (DeviceInfo != null && DeviceInfo.Name != null) {
        if (MessageBox.Show(String.Format("Are you sure you want to reboot '{0}'?", DeviceInfo.Name), "Reboot Device", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
          try {
            using (WebClient wc = new WebClient()) {
              if (!String.IsNullOrEmpty(DeviceInfo.Password)) {
                wc.Credentials = new NetworkCredential("admin", DeviceInfo.Password);
              }
              // The reboot is triggered by a GET to the device endpoint; the response body is
              // discarded.
              await wc.DownloadStringTaskAsync(DeviceInfo.CommMethod.MakeUri("cgi-bin/device-reboot"));
            }
          } catch (Exception  ex) {
            MessageBox.Show(String.Format("Reboot Error : {0}", ex.Message), "Reboot Error", MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }

    private void OnSecurity(object sender, RoutedEventArgs e) {
      if (DeviceInfo != null && DeviceInfo.Name != null) {
        _DeviceSecurityDialog = new DeviceSecurityDialog {
          Owner = Window.GetWindow(this),
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          ShowInTaskbar = false,
          CommMethod = DeviceInfo.CommMethod,
          CurrentPassword = DeviceInfo.Password
        };
        if (_DeviceSecurityDialog.ShowDialog() == true) {
          // On OK, the device takes the password entered in the dialog and is fetched again
          // without awaiting the fetch.
          DeviceInfo.Password = _DeviceSecurityDialog.Password.Password;
          DeviceInfo.Get();
        }
        // Cleared so that OnDeviceInfoChange does not try to close a dialog that has already
        // returned.
        _DeviceSecurityDialog = null;
      } else {
        MessageBox.Show("discovery issue", "???", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    /// <summary>
    /// Walks up the visual tree until it reaches an element whose DataContext is an Interface,
    /// returning null if there is none. RouteDelete needs this because a route row's own context is
    /// the route.
    /// </summary>
    private Interface GetInterface(FrameworkElement fe) {
      if (fe == null) {
        return null;
      }
      return fe.DataContext is Interface ? fe.DataContext as Interface : GetInterface(VisualTreeHelper.GetParent(fe) as FrameworkElement);
    }

    #region Methods ...

    /// <summary>
    /// Returns false only when the user cancels. Yes starts Send without awaiting it and allows the
    /// close; No allows the close without sending. A null or clean device closes at once.
    /// </summary>
    public bool CanClose() {
      var info = DeviceInfo;
      if (info != null) {
        if (info.NetworkConfig.IsNetDirty || info.NetworkConfig.IsNameDirty || info.IsOperationModeDirty) {
          // A Yes/No/Cancel prompt, unlike the Yes/No prompt in ShowDialog, so that closing can be
          // stopped.
          var messageBoxResult = MessageBox.Show(String.Format("{0}\r\n\r\nDo you want to apply these changes?", GetApplyWarningMessage(info)), "Apply Changes?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
          if (messageBoxResult == MessageBoxResult.Yes) {
            info.Send();
            return true;
          } else if (messageBoxResult == MessageBoxResult.Cancel) {
            return false;
          }
        }
      }
      return true;
    }

    private void OnRouteAdd(object sender, RoutedEventArgs e) {
      // The sender's DataContext is the Interface; one blank route is appended to its list.
      var ifc = (sender as FrameworkElement).DataContext as Interface;
      if (ifc != null) {
        ifc.Routes.Add(new NetworkStaticRoute());
      }
    }

    private void OnRouteDelete(object sender, RoutedEventArgs e) {
      var list = sender as ListBox;
      var ifc = (sender as FrameworkElement).DataContext as Interface;
      if (list != null && ifc != null) {
        // Copied to an array so the loop does not enumerate SelectedItems while the removals
        // change it.
        foreach (var route in list.SelectedItems.OfType<NetworkStaticRoute>().ToArray()) {
          ifc.Routes.Remove(route);
        }
      }
    }

    private void RouteDelete(object sender, RoutedEventArgs e) {
      var route = (sender as FrameworkElement).DataContext as NetworkStaticRoute;
      var ifc = GetInterface(sender as FrameworkElement);
      if (route != null && ifc != null) {
        ifc.Routes.Remove(route);
      }
      e.Handled = true;
    }

    private void Id_Click(object sender, RoutedEventArgs e) {
      DeviceInfo.ToggleId();
    }

    private void _Password_KeyDown(object sender, KeyEventArgs e) {
      if (e.Key == Key.Return) {
        // Enter in the password box acts like the password button; that handler ignores its
        // arguments.
        PasswordButton_Click(null, null);
        e.Handled = true;
      }
    }

    private void _Password_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      // Each time the box becomes visible, old text is cleared and focus is queued on the
      // dispatcher, so it runs after the visibility change has been processed.
      if (_Password.Visibility == System.Windows.Visibility.Visible) {
        if (_Password.Password.Length > 0) {
          _Password.Clear();
        }
        this.Dispatcher.BeginInvoke(new Action(() => { _Password.Focus(); }));
      }
    }

    private void DeleteSecondaryDNS(object sender, RoutedEventArgs e) {
      DeviceInfo.NetworkConfig.SecondaryDns = null;
    }

    private void DeletePrimaryDNS(object sender, RoutedEventArgs e) {
      DeviceInfo.NetworkConfig.PrimaryDns = null;
    }

    #endregion Methods

    #region Commands ...

    /// <summary>
    /// A routed command handled by AddKey_Executed.
    /// </summary>
    public static RoutedUICommand AddKey = new RoutedUICommand("Add Key", "Add Key", typeof(NetworkConfigurationEditor));

    private void AddKey_Executed(Object sender, ExecutedRoutedEventArgs e) {
      AddKeyDialog dlg = new AddKeyDialog {
        Owner = Window.GetWindow(this),
        HardwareId = DeviceInfo.HardwareId,
      };
      if (dlg.ShowDialog() == true) {
        // A key is added for the device's hardware id only when the dialog is confirmed.
        DeviceInfo.AddFeatureKey(dlg.Key);
      }
    }

    #endregion Commands

    #region DependencyProperties ...

    /// <summary>
    /// OnDeviceInfoChange runs on every change of value, including changes made by bindings, which
    /// do not go through the CLR setter.
    /// </summary>
    public static DependencyProperty DeviceInfoProperty = DependencyProperty.Register("DeviceInfo", typeof(DeviceInfo), typeof(NetworkConfigurationEditor), new PropertyMetadata(OnDeviceInfoChange));

    public DeviceInfo DeviceInfo {
      get { return GetValue(DeviceInfoProperty) as DeviceInfo; }
      set {
        SetValue(DeviceInfoProperty, value);
        // Raised only from this setter, so a value set through a binding raises no
        // HasOperationMode notification.
        NotifyOfPropertyChanged("HasOperationMode");
      }
    }

    public bool HasOperationMode {
      get {
        return DeviceInfo != null && DeviceInfo.HasOperationMode;
      }
    }

    /// <summary>
    /// Bullet texts that GetApplyWarningMessage adds for each kind of pending change.
    /// </summary>
    private static string NameChangeMessage = "  • Changing the device's name will cause it to stop running its current Design.\r\n";
    private static string NetChangeMessage = "  • Changing the network settings of an interface will cause the audio, video, and control connections of that interface to be lost.";
    private static string OpModeChangeMessage = "  • Changing the operation mode will cause this device to reboot.";

    /// <summary>
    /// Order: close a security dialog that belongs to the old device, poll the new one at once,
    /// offer to send the old device's changes, then fetch the new device. Errors from sending or
    /// fetching are shown in a message box.
    /// </summary>
    private async void OnDeviceInfoChange(DeviceInfo oldInfo) {
      if (_DeviceSecurityDialog != null) {
        _DeviceSecurityDialog.Close();
      }
      _ConfigTimer_Tick(null, null);
      try {
        await ShowDialog(oldInfo);
        if (DeviceInfo != null) {
          DeviceInfo.Get();
        }
      } catch (Exception ex) {
        MessageBox.Show(String.Format("Device Change error : {0}", ex.Message), "Configurator Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private string GetApplyWarningMessage(DeviceInfo info) {
      var message = new StringBuilder();
      // Bullets are added only when the device reports a design name and its engine is in Run;
      // otherwise the middle of the message is empty.
      if (!string.IsNullOrEmpty(info.Status.DesignName) && info.Status.EngineState == EngineState.Run) {
        if (info.NetworkConfig.IsNameDirty) {
          message.Append(NameChangeMessage);
        }
        if (info.NetworkConfig.IsNetDirty) {
          message.Append(NetChangeMessage);
        }
        if (info.IsOperationModeDirty) {
          message.Append(OpModeChangeMessage);
        }
      }
      // For example, a running device with both name and network changes gets a header, the name
      // and network bullets, then the question.
      return String.Format("Changes have been made to '{0}'s network configuration.\r\n\r\n{1}\r\n\r\nAre you sure you want to apply changes?", info.Name, message);
    }

    /// <summary>
    /// Returns true only after the user agrees and the awaited Send finishes; the three flags are
    /// then cleared so the same changes are not offered again. Returns false for a null device, a
    /// clean device or an answer of No.
    /// </summary>
    private async Task<bool> ShowDialog(DeviceInfo info) {
      if (info != null) {
        if (info.NetworkConfig.IsNetDirty || info.NetworkConfig.IsNameDirty || info.IsOperationModeDirty) {
          if (MessageBox.Show(GetApplyWarningMessage(info), "Apply Changes?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
            await info.Send();
            info.NetworkConfig.IsNetDirty = false;
            info.NetworkConfig.IsNameDirty = false;
            info.IsOperationModeDirty = false;
            return true;
          }
        }
      }
      return false;
    }

    private async void OnOk(object sender, System.EventArgs e) {
      var info = DeviceInfo;
      // When nothing was sent, the device is fetched again.
      if (!(await ShowDialog(info))) {
        info?.Get();
      }
    }

    #endregion DependencyProperties

    #region NotifyPropertyChanged Implementation ...

    public event PropertyChangedEventHandler PropertyChanged;

    public void NotifyOfPropertyChanged(string property) {
      if (PropertyChanged != null) {
        PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }
    #endregion NotifyPropertyChanged Implementation

    /// <summary>
    /// Launches the link's URI through Process.Start and ignores any failure.
    /// </summary>
    private void Open_Webpage_Click(object sender, RequestNavigateEventArgs e) {
      try {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
      }
      catch ( Exception ) { }
      e.Handled = true;
    }

    private void _Address_LostFocus(object sender, RoutedEventArgs e) {
      var textbox = (sender as MaskedTextBox);
      // Once some part of the address is filled in, all remaining prompt characters become zeros.
      // Text made of nothing but four prompt characters separated by dots is left unchanged.
      if (textbox.Text.Contains(textbox.PromptChar) && textbox.Text != string.Format("{0}.{0}.{0}.{0}", textbox.PromptChar)) {
        textbox.Text = textbox.Text.Replace(textbox.PromptChar, '0');
      }
    }

    private void _Address_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      // Losing keyboard focus runs the same fill.
      _Address_LostFocus(sender, null);
    }

    private async void OnPeripheralSecurityClick(object sender, RoutedEventArgs e) {
      try {
        // The URL is always built with http, whatever method is chosen.
        var urlFormat = "http://{0}/#8021";
        var commMethod = await Discovery.Util.BestCommunicationMethodAsync(DeviceInfo.Ips, DeviceInfo.HasSecureWebServer);
        var url = string.Format(urlFormat, commMethod.IP);
        // The page is opened only if it exists; otherwise the security dialog is shown.
        if(await PeripheralUrlExists(url)){
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
        } else {
          OnSecurity(sender, e);
        }
      }
      catch(Exception ex) {
        MessageBox.Show(String.Format("Peripheral Security Error : {0}", ex.Message), "Peripheral Security Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      e.Handled = true;
    }

    /// <summary>
    /// True only when the download succeeds and the body contains the fragment text; any exception
    /// gives false.
    /// </summary>
    private async Task<bool> PeripheralUrlExists(string url) {
      bool result = false;
      try {
        using (WebClient webClient = new WebClient()) {
          var content = await webClient.DownloadStringTaskAsync(url);
          //Is the page we get good?
          //"IP Peripheral Security" ==  #8021 (unique identifier for the webpage)
          if (content.Contains("#8021"))
            result = true;
        }
      }
      catch (WebException) {
        result = false;
      }
      catch (Exception) {
        result = false;
      }
      return result;
    }
  }
}
