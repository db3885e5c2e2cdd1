/*
 * A modal window exposing an IpAddress dependency property; OK sets DialogResult to true and
 * closes, while Cancel closes and leaves DialogResult unset.
 */
using System.Windows;
namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public partial class IpDialog : Window
    {
        public static DependencyProperty IpAddressProperty = DependencyProperty.Register("IpAddress", typeof(string), typeof(IpDialog) );

        public string IpAddress
        {
            get { return this.GetValue(IpAddressProperty) as string; }
            set { this.SetValue(IpAddressProperty, value); }
        }

        public IpDialog()
        {
            this.InitializeComponent();
            // With the window as its own DataContext, bindings that name no source resolve against
            // its properties, such as IpAddress.
            this.DataContext = this;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
            e.Handled = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
            e.Handled = true;
        }
    }
}
