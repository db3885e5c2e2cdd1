/*
 * Edits a device's clock and NTP server list in a dialog. Assigning CommMethod calls
 * TimeSettings.Get with the Password property, so Password must already be set by then. The loaded
 * settings become the DataContext and seed both Date, which supplies the time of day, and
 * MonthDate, which supplies the calendar day. OK merges the two and sends the result with
 * TimeSettings.Set, while the NTP buttons edit the settings' server list in place.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    /// <summary>
    /// Interaction logic for DeviceTimeDialog.xaml
    /// </summary>
    public partial class DeviceTimeDialog : Window
    {
        public static DependencyProperty CommMethodProperty = 
			DependencyProperty.Register("CommMethod", typeof(Discovery.CommunicationMethod), 
			typeof(DeviceTimeDialog), new PropertyMetadata(OnCommMethodChanged));
        public static DependencyProperty DateProperty = DependencyProperty.Register("Date", typeof(DateTime), typeof(DeviceTimeDialog));
        public static DependencyProperty MonthDateProperty = DependencyProperty.Register("MonthDate", typeof(DateTime), typeof(DeviceTimeDialog));

        /// <summary>
        /// Forwards the static change callback to the instance. Every CommMethod assignment starts
        /// a fresh fetch, and failures are shown in a message box.
        /// </summary>
        static void OnCommMethodChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as DeviceTimeDialog).OnCommMethodChanged(e);
        }
        async void OnCommMethodChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var settings = await TimeSettings.Get(CommMethod, Password);
                DataContext = settings;
                Date = settings.CurrentDate;
                MonthDate = settings.CurrentDate;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Error getting settings : {0}", ex.Message));
            }
        }

        public DateTime Date
        {
            get { return (DateTime)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        public DateTime MonthDate
        {
            get { return (DateTime)GetValue(MonthDateProperty); }
            set { SetValue(MonthDateProperty, value); }
        }

		public Discovery.CommunicationMethod CommMethod
        {
			get { return GetValue(CommMethodProperty) as Discovery.CommunicationMethod; }
            set { SetValue(CommMethodProperty, value); }
		}

		public string Password { get; set; }

		public DeviceTimeDialog()
        {
            InitializeComponent();

        }

        /// <summary>
        /// The year, month and day come from MonthDate and the time from Date; for example, Date at
        /// 14:05:30 gives 14:05:30 on MonthDate's day. If there is no TimeSettings DataContext, the
        /// dialog just closes.
        /// </summary>
        async void OnOk(object sender, RoutedEventArgs e)
        {
			Mouse.OverrideCursor = Cursors.Wait;
			var settings = DataContext as TimeSettings;
            if(settings != null)
            {
                settings.CurrentDate = new DateTime(MonthDate.Year, MonthDate.Month, MonthDate.Day,
                    Date.Hour, Date.Minute, Date.Second);
                await settings.Set(CommMethod, Password);
            }
            this.Close();
			Mouse.OverrideCursor = null;

			e.Handled = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
            e.Handled = true;
        }

        /// <summary>
        /// A server is added only when the IP dialog returns true with a non-empty address, and
        /// only then is the event marked handled.
        /// </summary>
        private void OnNtpAdd(object sender, RoutedEventArgs e)
        {
            var ipdlg = new IpDialog() { Owner = this };
            if (ipdlg.ShowDialog() == true && !string.IsNullOrEmpty(ipdlg.IpAddress))
            {
                if (DataContext is TimeSettings)
                {
                    (DataContext as TimeSettings).NtpServers.Add(ipdlg.IpAddress);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Removes the list's selected server from the settings by value.
        /// </summary>
        private void OnNtpRemove(object sender, RoutedEventArgs e)
        {
            if (DataContext is TimeSettings)
            {
                (DataContext as TimeSettings).NtpServers.Remove(_NtpList.SelectedItem as string);
            }

            e.Handled = true;
        }
    }
}
