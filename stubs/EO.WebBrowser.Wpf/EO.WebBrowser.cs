// Stand-in for EO.WebBrowser, a browser engine (a renderer) that no registry here serves: a plain
// replacement with only what the library calls. A load is a plain HTTP GET; no page is rendered and
// no script runs. AddLicense keeps the key and validates nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.essentialobjects.com/wpf/", "EO.Wpf")]
[assembly: XmlnsDefinition("http://schemas.essentialobjects.com/wpf/", "EO.WebBrowser")]

namespace EO.Base
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }

        public Exception ErrorException { get; }
    }

    public static class Runtime
    {
        public static bool EnableEOWP { get; set; }

        /// <summary>
        /// Raised when a load fails in a way that is not a network error.
        /// </summary>
        public static event EventHandler<ExceptionEventArgs> Exception;

        internal static void Raise(Exception error)
        {
            Exception?.Invoke(null, new ExceptionEventArgs(error));
        }
    }
}

namespace EO.WebBrowser
{
    public static class Runtime
    {
        internal static readonly List<string> Licenses = new List<string>();

        public static void AddLicense(string key)
        {
            Licenses.Add(key);
        }
    }

    public delegate void ConsoleMessageHandler(object sender, ConsoleMessageEventArgs e);

    public delegate void NeedCredentialsHandler(object sender, NeedCredentialsEventArgs e);

    public enum ConsoleMessageSeverity
    {
        Info,
        Warning,
        Error
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageSeverity Severity { get; set; }

        public string Message { get; set; }
    }

    public class BeforeNavigateEventArgs : EventArgs
    {
        public string NewUrl { get; internal set; }
    }

    public class LoadCompletedEventArgs : EventArgs
    {
        public int HttpStatusCode { get; internal set; }
    }

    public class LoadFailedEventArgs : EventArgs
    {
        public WebExceptionStatus ErrorCode { get; internal set; }
    }

    public class Response
    {
        public int StatusCode { get; internal set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public Response Response { get; internal set; }
    }

    public class NewWindowEventArgs : EventArgs
    {
        public string TargetUrl { get; internal set; }

        public bool Accepted { get; set; } = true;
    }

    public class CertificateErrorEventArgs : EventArgs
    {
        internal bool Continued;

        public void Continue()
        {
            Continued = true;
        }

        public void Cancel()
        {
            Continued = false;
        }
    }

    public class MenuItem
    {
        public MenuItem(string text, int commandId)
        {
            Text = text;
            CommandId = commandId;
        }

        public string Text { get; }

        public int CommandId { get; }
    }

    public class Menu
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();
    }

    public class BeforeContextMenuEventArgs : EventArgs
    {
        public Menu Menu { get; } = new Menu();
    }

    public class NeedCredentialsEventArgs : EventArgs
    {
        internal NetworkCredential Credential;

        /// <summary>
        /// How many credentials this load has already tried.
        /// </summary>
        public int Retries { get; internal set; }

        public void Continue(string userName, string password)
        {
            Credential = new NetworkCredential(userName, password);
        }
    }

    public class CommandEventArgs : EventArgs
    {
        public int CommandId { get; internal set; }
    }

    public static class CommandIds
    {
        private static int _Next = 10000;

        public static int RegisterUserCommand(string name)
        {
            return System.Threading.Interlocked.Increment(ref _Next);
        }
    }

    /// <summary>
    /// Virtual-key codes.
    /// </summary>
    public enum KeyCode
    {
        F = 0x46
    }

    public class Shortcut
    {
        public Shortcut(int commandId, KeyCode key, bool control, bool alt, bool shift)
        {
            CommandId = commandId;
            Key = key;
            Control = control;
            Alt = alt;
            Shift = shift;
        }

        public int CommandId { get; }
        public KeyCode Key { get; }
        public bool Control { get; }
        public bool Alt { get; }
        public bool Shift { get; }
    }

    /// <summary>
    /// Finds the text in the loaded page's source; Next and Previous move between the matches.
    /// </summary>
    public class FindSession
    {
        private readonly List<int> _Matches = new List<int>();

        internal FindSession(string page, string text, bool matchCase)
        {
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int at = string.IsNullOrEmpty(text) ? -1 : page.IndexOf(text, comparison); at >= 0; at = page.IndexOf(text, at + text.Length, comparison))
            {
                _Matches.Add(at);
            }
        }

        internal int Current { get; private set; } = -1;

        public void Next()
        {
            if (_Matches.Count > 0)
            {
                Current = (Current + 1) % _Matches.Count;
            }
        }

        public void Previous()
        {
            if (_Matches.Count > 0)
            {
                Current = (Current + _Matches.Count - 1) % _Matches.Count;
            }
        }

        public void Stop()
        {
            Current = -1;
        }
    }

    public class WebView : IDisposable
    {
        private string _Page = "";

        public event EventHandler<BeforeNavigateEventArgs> BeforeNavigate;
        public event EventHandler<LoadCompletedEventArgs> LoadCompleted;
        public event EventHandler<LoadFailedEventArgs> LoadFailed;
        public event ConsoleMessageHandler ConsoleMessage;
        public event EventHandler<ResponseEventArgs> AfterReceiveHeaders;
        public event EventHandler<NewWindowEventArgs> NewWindow;
        public event EventHandler<CertificateErrorEventArgs> CertificateError;
        public event EventHandler<BeforeContextMenuEventArgs> BeforeContextMenu;
        public event NeedCredentialsHandler NeedCredentials;
        public event EventHandler<CommandEventArgs> Command;

        private string _Url;
        public string Url
        {
            get { return _Url; }
            set { LoadUrl(value); }
        }

        public string CustomUserAgent { get; set; }

        public Shortcut[] Shortcuts { get; set; }

        /// <summary>
        /// GETs the address: BeforeNavigate, AfterReceiveHeaders, NeedCredentials on a 401 (again
        /// for each credential tried), then LoadCompleted with the status, or LoadFailed when no
        /// answer came. Events come back on the caller's synchronization context.
        /// </summary>
        public async void LoadUrl(string url)
        {
            _Url = url;
            BeforeNavigate?.Invoke(this, new BeforeNavigateEventArgs { NewUrl = url });
            NetworkCredential credential = null;
            bool trustCertificate = false;
            for (int retries = 0; ; )
            {
                HttpWebResponse response;
                try
                {
                    var request = WebRequest.CreateHttp(url);
                    request.UserAgent = CustomUserAgent;
                    request.Credentials = credential;
                    if (trustCertificate)
                    {
                        request.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                    }
                    try
                    {
                        response = (HttpWebResponse)await request.GetResponseAsync();
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse)
                    {
                        response = (HttpWebResponse)ex.Response;
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.TrustFailure && !trustCertificate)
                    {
                        var certificate = new CertificateErrorEventArgs();
                        CertificateError?.Invoke(this, certificate);
                        if (trustCertificate = certificate.Continued)
                        {
                            continue;
                        }
                    }
                    LoadFailed?.Invoke(this, new LoadFailedEventArgs { ErrorCode = ex.Status });
                    return;
                }
                catch (Exception ex)
                {
                    EO.Base.Runtime.Raise(ex);
                    return;
                }
                int status = (int)response.StatusCode;
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    _Page = await reader.ReadToEndAsync();
                }
                response.Dispose();
                AfterReceiveHeaders?.Invoke(this, new ResponseEventArgs { Response = new Response { StatusCode = status } });
                if (status == 401)
                {
                    var ask = new NeedCredentialsEventArgs { Retries = retries++ };
                    NeedCredentials?.Invoke(this, ask);
                    if ((credential = ask.Credential) != null)
                    {
                        continue;
                    }
                }
                LoadCompleted?.Invoke(this, new LoadCompletedEventArgs { HttpStatusCode = status });
                return;
            }
        }

        public void Reload(bool ignoreCache)
        {
            // Unlike EO.WebBrowser, where a true ignoreCache reloads without using cached content,
            // this stub ignores the argument and always repeats the plain GET on the last address.
            LoadUrl(_Url);
        }

        /// <summary>
        /// There is no script engine.
        /// </summary>
        public object EvalScript(string script)
        {
            // EO.WebBrowser evaluates the script in the loaded page and returns its result; this
            // stub always throws instead.
            throw new NotSupportedException("The stand-in browser runs no script: " + script);
        }

        public FindSession StartFindSession(string text, bool matchCase)
        {
            return new FindSession(_Page, text, matchCase);
        }

        internal void OnKey(int virtualKey, bool control, bool alt, bool shift)
        {
            foreach (var shortcut in Shortcuts ?? new Shortcut[0])
            {
                if ((int)shortcut.Key == virtualKey && shortcut.Control == control && shortcut.Alt == alt && shortcut.Shift == shift)
                {
                    RaiseCommand(shortcut.CommandId);
                }
            }
        }

        internal void RaiseCommand(int commandId)
        {
            Command?.Invoke(this, new CommandEventArgs { CommandId = commandId });
        }

        internal Menu OnContextMenu()
        {
            var args = new BeforeContextMenuEventArgs();
            BeforeContextMenu?.Invoke(this, args);
            return args.Menu;
        }

        /// <summary>
        /// The stand-in holds no native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
