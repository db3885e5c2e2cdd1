/*
 * Browser window around an EO.WebBrowser view that loads NavigateToAddress once the window has
 * loaded, and again on Reload. It replaces the view's context menu and binds Ctrl+F to a
 * registered user command that opens a find panel. Certificate errors stop the page from loading.
 * New-window requests go either to an external process for http/https targets or to a new
 * WebViewer announced through NewBrowserWindowOpened. Closing the window detaches the new-window
 * and certificate handlers and disposes the view.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
    using EO.WebBrowser;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using MenuItem = EO.WebBrowser.MenuItem;

    /// <summary>
    /// Interaction logic for WebViewer.xaml
    /// </summary>
    public partial class WebViewer : Window
    {
        /// <summary>
        /// Command IDs given to the custom context menu items in WebView_BeforeContextMenu.
        /// </summary>
        private const int BackCommandId = 100;
        private const int ForwardCommandId = 101;
        private const int RefreshCommandId = 102;
        private const int CutCommandId = 112;
        private const int CopyCommandId = 113;
        private const int PasteCommandId = 114;

        /// <summary>
        /// ID returned when the Find user command is registered; WebView_Command compares incoming
        /// commands against it.
        /// </summary>
        private int findKey;

        /// <summary>
        /// Active find session; while it is non-null the panel is open and Ctrl+F does not start
        /// another.
        /// </summary>
        private FindSession _findSession;

        /// <summary>
        /// Chooses between opening new windows in another WebViewer and handing them to an external
        /// process; defaults to false.
        /// </summary>
        public bool UseWebViewerForNewWindows { get; set; }

        public event EventHandler<NewBrowserWindowOpenedEventArgs> NewBrowserWindowOpened;

        public string ID { get; set; }

        public WebViewer()
        {
            InitializeComponent();
            Closed += WebViewer_Closed;
            webView.NewWindow += WebView_NewWindow;
            webView.CertificateError += WebView_CertificateError;
            // Replace the default context menu
            webView.BeforeContextMenu += WebView_BeforeContextMenu;

            // Register FindText command.
            findKey = EO.WebBrowser.CommandIds.RegisterUserCommand("Find");

            // Register Ctrl+F shortcut with the FindText command.
            webView.Shortcuts = new EO.WebBrowser.Shortcut[] { new EO.WebBrowser.Shortcut(findKey, EO.WebBrowser.KeyCode.F, true, false, false) };
            webView.Command += WebView_Command;


            // NavigateToAddress must be set before the window loads, because Loaded is when the
            // first page is requested.
            this.Loaded += new RoutedEventHandler(WebViewer_Loaded);
        }

        /// <summary>
        /// Also the web configuration editor's context menu.
        /// </summary>
        internal static void WebView_BeforeContextMenu(object sender, BeforeContextMenuEventArgs e)
        {
            // Clear built-in items.
            e.Menu.Items.Clear();

            e.Menu.Items.Add(new MenuItem("Refresh", RefreshCommandId));
            e.Menu.Items.Add(new MenuItem("Forward", ForwardCommandId));
            e.Menu.Items.Add(new MenuItem("Back", BackCommandId));
            e.Menu.Items.Add(new MenuItem("Cut", CutCommandId));
            e.Menu.Items.Add(new MenuItem("Copy", CopyCommandId));
            e.Menu.Items.Add(new MenuItem("Paste", PasteCommandId));
        }

        private void WebViewer_Loaded(object sender, RoutedEventArgs e)
        {
            webView.LoadUrl(NavigateToAddress);
        }

        private void WebView_Command(object sender, CommandEventArgs e)
        {
            if (findKey == e.CommandId)
            {
                // Only the first Ctrl+F opens the panel with an empty search; later presses do
                // nothing until findSessionClose clears the session.
                if (_findSession == null)
                {
                    _findSession = webView.StartFindSession("", false);
                    findPanel.Visibility = Visibility.Visible;
                    txtFind.Focus();
                }
            }
        }



        public void Reload()
        {
            webView.LoadUrl(NavigateToAddress);
        }

        public string NavigateToAddress { get; set; }

        /// <summary>
        /// When certification verificaition failure occurs, reject the certificate
        /// so WebView stops loading target URL.
        /// </summary>
        private void WebView_CertificateError(object sender, CertificateErrorEventArgs e)
        {
            // Reject the error certificate and stop loading target URL.
            e.Cancel();
        }

        private void WebView_NewWindow(object sender, NewWindowEventArgs e)
        {
            // External path: only absolute http or https targets are started, and anything else is
            // dropped.
            if (!UseWebViewerForNewWindows)
            {
                Uri target;
                if (Uri.TryCreate(e.TargetUrl, UriKind.Absolute, out target)
                    && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(target.AbsoluteUri);
                }
            }
            else
            {
                // The child keeps UseWebViewerForNewWindows at its default of false, so its own
                // new windows take the external path.
                WebViewer newWindow = new WebViewer();
                newWindow.Title = e.TargetUrl;
                newWindow.ID = e.TargetUrl;
                newWindow.NavigateToAddress = e.TargetUrl;
                newWindow.MinWidth = 640;
                newWindow.MinHeight = 480;
                newWindow.WindowState = WindowState.Maximized;
                newWindow.Name = "WebViewerNewWindow";
                newWindow.Show();
                // Raised after Show, so handlers receive a window that is already visible.
                NewBrowserWindowOpened?.Invoke(this, new NewBrowserWindowOpenedEventArgs(newWindow));
            }
            e.Accepted = false;
        }

        private void WebViewer_Closed(object sender, EventArgs e)
        {
            webView.NewWindow -= WebView_NewWindow;
            webView.CertificateError -= WebView_CertificateError;
            webView.Dispose();
            webView = null;
        }
        /// <summary>
        /// Clean up and hide the dropdown find text panel.
        /// </summary>
        private void findSessionClose(object sender, RoutedEventArgs e)
        {
            if (_findSession != null)
            {
                _findSession.Stop();
                // Cleared so Ctrl+F can show the panel again.
                _findSession = null;
            }
            findPanel.Visibility = Visibility.Collapsed;
        }

        private void findSessionPrevious(object sender, RoutedEventArgs e)
        {
            // Previous and Next do nothing when no session is active.
            if (_findSession != null)
            {
                _findSession.Previous();
            }
        }

        private void findSessionNext(object sender, RoutedEventArgs e)
        {
            if (_findSession != null)
            {
                _findSession.Next();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each edit starts a new session for the full text and replaces the stored one, so
            // Next and Previous search for what is currently typed.
            _findSession = webView.StartFindSession((sender as TextBox).Text, false);
        }
    }


}
