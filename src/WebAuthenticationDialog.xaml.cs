/*
 * Modal login dialog that returns the username and password the user typed. The dialog is its own
 * DataContext, so bindings can follow HasUserName and HasPassword, which are re-announced through
 * PropertyChanged whenever either box changes. OK, or Enter in the password box, closes with a
 * true result only when a username is present; Cancel closes with false.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for WebAuthenticationDialog.xaml
    /// </summary>
    public partial class WebAuthenticationDialog : Window, INotifyPropertyChanged
    {
        public WebAuthenticationDialog()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public WebAuthenticationDialog(string title) : this()
        {
            // A null or empty title keeps the heading text defined in XAML.
            if (!string.IsNullOrEmpty(title))
            {
                txtTitle.Text = title;
            }
        }

        public string Username
        {
            get
            {
                return uname.Text;
            }
        }

        public string Password
        {
            get
            {
                return pass.Password;
            }
        }

        public bool HasUserName
        {
            get
            {
                return (uname != null && uname.Text.Length > 0);
            }
        }

        public bool HasPassword
        {
            get
            {
                return (pass != null && pass.Password.Length > 0);
            }
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                // Setting DialogResult closes a dialog opened with ShowDialog; an invalid entry
                // leaves it open with no feedback.
                DialogResult = true;
            }
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void pass_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box acts like the OK button.
            if (e.Key == Key.Return)
            {
                if (Validate())
                {
                    DialogResult = true;
                }
            }
        }


        /// <summary>
        /// Only the username is required; an empty password is accepted.
        /// </summary>
        private bool Validate()
        {
            return !string.IsNullOrEmpty(Username);
        }

        private void NotifyOfPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void pass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            NotifyOfPropertyChanged("HasPassword");
        }

        private void uname_TextChanged(object sender, TextChangedEventArgs e)
        {
            NotifyOfPropertyChanged("HasUserName");
        }
        #endregion
    }
}
