/*
 * A user control that shows a device's stream statistics. When its DataContext becomes a
 * DeviceInfo, it watches that object's CommMethod and points the "data" XmlDataProvider resource
 * at the device's cgi-bin/stream_stats_xml address, or clears the source when the method is
 * invalid. A two-second DispatcherTimer re-downloads the XML, and it runs only while the control
 * is visible.
 */
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows;
using System;
using System.Windows.Threading;
using EO.WebBrowser;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    /// <summary>
    /// Interaction logic for StreamStatusViewer.xaml
    /// </summary>
    public partial class StreamStatusViewer : UserControl
    {
        DeviceInfo _LastInfo;

        public StreamStatusViewer()
        {
            // This handler is attached before InitializeComponent, so a DataContext assigned
            // during initialisation is also seen.
            this.DataContextChanged += StreamStatusViewer_DataContextChanged;
            InitializeComponent();

            // A new DispatcherTimer starts disabled, so no polling happens until IsVisibleChanged
            // first reports the control as visible.
            var timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) =>
              {
                  if (Data != null)
                      Data.Refresh();
              };

            this.IsVisibleChanged += (s, e) =>
                {
                    // IsVisible is false too while a parent is hidden or the control is unloaded.
                    timer.IsEnabled = this.IsVisible;
                };

        }

        void StreamStatusViewer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var info = this.DataContext as DeviceInfo;
            // Only a DeviceInfo replaces the watched object. A null or other DataContext leaves
            // the previous device hooked and its source in place.
            if (info != null)
            {
                if (_LastInfo != null)
                    _LastInfo.PropertyChanged -= _LastInfo_PropertyChanged;

                _LastInfo = info;

                if (_LastInfo != null)
                {
                    _LastInfo.PropertyChanged += _LastInfo_PropertyChanged;
                    // Invoking the handler directly loads the new device's address at once,
                    // instead of waiting for its CommMethod to change.
                    _LastInfo_PropertyChanged(_LastInfo, new PropertyChangedEventArgs("CommMethod"));
                }
            }
        }

        /// <summary>
        /// The resource is looked up on every access. It is null if "data" is missing or isn't an
        /// XmlDataProvider, and then nothing is loaded or refreshed.
        /// </summary>
        XmlDataProvider Data => this.Resources["data"] as XmlDataProvider;

        private void _LastInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Data != null && e.PropertyName == "CommMethod")
            {
                if (_LastInfo.CommMethod.IsValid)
                {
                    // Setting Source alone may not reload, so Refresh forces an immediate fetch
                    // from the new address.
                    Data.Source = _LastInfo.CommMethod.MakeUri("cgi-bin/stream_stats_xml");
                    Data.Refresh();
                }
                else
                    Data.Source = null;
            }
        }
        
    }
}
