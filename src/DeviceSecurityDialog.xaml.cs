/*
 * Lets the user set a new device password from a WPF dialog, with CanSet and Error tracking
 * whether the two password boxes match. Set sends the new password to cgi-bin/password_set on the
 * device, signed with digest authentication by the nested DigestAuthFixer using the current
 * password. If the device answers with a Basic challenge, Set falls back to WebClient with admin
 * credentials. Either way the reply text or the error message is shown, DialogResult takes the
 * outcome flag, and the dialog closes. HttpFixer separately switches on the framework's unsafe
 * header parsing setting through reflection.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    /// <summary>
    /// Interaction logic for DeviceSecurityDialog.xaml
    /// </summary>
    public partial class DeviceSecurityDialog : Window
    {
        /// <summary>
        /// Kept in step by the two PasswordChanged handlers: true only while both boxes hold the
        /// same text, which includes both being empty.
        /// </summary>
        public static DependencyProperty CanSetProperty = DependencyProperty.Register("CanSet", typeof(bool), typeof(DeviceSecurityDialog));
        public bool CanSet
        {
            get { return (bool)GetValue(CanSetProperty); }
            set { SetValue(CanSetProperty, value); }
        }

        /// <summary>
        /// Mismatch message set together with CanSet; null while the boxes match.
        /// </summary>
        public static DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof(string), typeof(DeviceSecurityDialog));
        public string Error
        {
            get { return (string)GetValue(ErrorProperty); }
            set { SetValue(ErrorProperty, value); }
        }

		public static DependencyProperty CommMethodProperty = DependencyProperty.Register("CommMethod", typeof(Discovery.CommunicationMethod), typeof(DeviceSecurityDialog));
		public Discovery.CommunicationMethod CommMethod
		{
            get { return (Discovery.CommunicationMethod)GetValue(CommMethodProperty); }
            set { SetValue(CommMethodProperty, value); }
        }
        

        /// <summary>
        /// Setting this fills both boxes with the same value, so a preset password starts out
        /// matching; Set also uses it to authenticate the change.
        /// </summary>
        public static DependencyProperty CurrentPasswordProperty = DependencyProperty.Register("CurrentPassword", 
            typeof(string), typeof(DeviceSecurityDialog), new PropertyMetadata(CurrentPasswordChanged));
        static void CurrentPasswordChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var me = sender as DeviceSecurityDialog;
            me.Password.Password = me.CurrentPassword;
            me.PasswordConfirm.Password = me.CurrentPassword;
        }
        public string CurrentPassword
        {
            get { return (string)this.GetValue(CurrentPasswordProperty); }
            set { this.SetValue(CurrentPasswordProperty, value); }
        }


        public DeviceSecurityDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disables the whole window while the request runs; it is not re-enabled because the
        /// finally block always closes the dialog. password1 and password2 carry the same escaped
        /// value.
        /// </summary>
        async Task Set(string password)
        {
            this.IsEnabled = false;
			var uri = CommMethod.UriBuilder(@"cgi-bin/password_set");
			uri.Query = string.Format("password1={0}&password2={1}", Uri.EscapeDataString(password), Uri.EscapeDataString(password));
			// User name is fixed to admin. Only the authority part is passed (scheme, host and
			// port), because GrabResponse appends the path and query itself.
			var wc = new DigestAuthFixer(uri.Uri.GetLeftPart(UriPartial.Authority), "admin", CurrentPassword);
            var res = "";
            // Only a request that went through reports success, so the caller adopts the password.
            var set = false;
            try
            {
				res = await wc.GrabResponse(uri.Uri.PathAndQuery);
				set = true;
            }
            catch (DigestAuthFixer.NotDigestAuthException)
            {
				// Reached only when the device issued a Basic challenge. The same URI is retried
				// through WebClient, and credentials are attached only when a current password
				// exists.
				try
				{
					using (var wc2 = new WebClient())
					{
						if (!string.IsNullOrEmpty(CurrentPassword))
						{
							wc2.Credentials = new NetworkCredential("admin", CurrentPassword);
						}
						res = await wc2.DownloadStringTaskAsync(uri.Uri);
						set = true;
					}
				}
				catch (Exception ex)
				{
					res = ex.Message;
				}
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            finally
            {
                // finally runs on every path, so the user always sees either the device's reply or
                // an exception message before the dialog closes with DialogResult set to the
                // outcome flag.
                MessageBox.Show(res);
                this.DialogResult = set;
                this.Close();
            }
        }

        /// <summary>
        /// Leaves both boxes empty, which the PasswordChanged handlers treat as matching.
        /// </summary>
        private void OnClear(object sender, RoutedEventArgs e)
        {
            Password.Password = "";
            PasswordConfirm.Password = "";
        }

        /// <summary>
        /// Set is started but not awaited; its own finally block shows the result and closes the
        /// window.
        /// </summary>
        void OnSet(object sender, RoutedEventArgs e)
        {
            Set(Password.Password);
        }

        void OnCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Both handlers run the same comparison, so whichever box changed last decides CanSet and
        /// Error.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (Password.Password != PasswordConfirm.Password)
            {
                CanSet = false;
                Error = "Passwords do not match";
            }
            else
            {
                CanSet = true;
                Error = null;
            }
        }

        private void PasswordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (Password.Password != PasswordConfirm.Password)
            {
                CanSet = false;
                Error = "Passwords do not match";
            }
            else
            {
                CanSet = true;
                Error = null;
            }
        }

		/// <summary>
		/// Issues a GET with digest authentication, learning realm, nonce and qop from a 401
		/// challenge. All state lives in static fields, so every instance shares it, and
		/// constructing a new one replaces the host, user and password used by all of them.
		/// </summary>
		public class DigestAuthFixer
		{
			public class NotDigestAuthException : Exception
			{
			}

			static string _host;
			static string _user;
			static string _password;
			static string _realm;
			static string _nonce;
			static string _qop;
			static string _cnonce;
			/// <summary>
			/// Time the current challenge was learned; GrabResponse reuses a cached challenge only
			/// while it is under an hour old.
			/// </summary>
			static DateTime _cnonceDate;
			/// <summary>
			/// Count of requests signed with the current nonce; it is reset to 0 on each new
			/// challenge.
			/// </summary>
			static int _nc;

			public DigestAuthFixer(string host, string user, string password)
			{
				_host = host;
				_user = user;
				_password = password;
			}
			// Hashing function
			string CalculateMd5Hash(
				string input)
			{
				// step 1, calculate MD5 hash from input
				byte[] inputBytes = ASCIIEncoding.ASCII.GetBytes(input);
				// Characters outside ASCII become '?' before hashing. Each hash byte then becomes
				// two lower-case hex digits, giving the 32-character form used in the digest.
				byte[] hash = MD5.Create().ComputeHash(inputBytes);

				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash)
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}

			string GrabHeaderVar(string varName, string header)
			{
				// Matches only quoted values, so realm="dev" yields dev. A parameter that is
				// missing or unquoted raises the exception below. varName is inserted into the
				// pattern unescaped.
				var regHeader = new Regex(string.Format(@"{0}=""([^""]*)""", varName));
				var matchHeader = regHeader.Match(header);
				if (matchHeader.Success)
				{
					return matchHeader.Groups[1].Value;
				}
				throw new Exception(string.Format("Header {0} not found", varName));
			}

			string GetDigestHeader(string dir)
			{
				// The count is incremented before signing, so the first request after a challenge
				// sends nc=00000001. HA1 hashes user:realm:password, HA2 hashes GET:uri, and the
				// response hashes HA1:nonce:nc:cnonce:qop:HA2. The method is always GET.
				_nc = _nc + 1;

				string ha1 = CalculateMd5Hash(_user + ":" + _realm + ":" + _password);
				string ha2 = CalculateMd5Hash("GET" + ":" + dir);
				string digestResponse =
					CalculateMd5Hash(ha1 + ":" + _nonce + ":" + _nc.ToString("00000000") + ":" + _cnonce + ":" + _qop + ":" + ha2);

				// nc is written as eight zero-padded digits, matching the string that was hashed;
				// qop goes unquoted.
				return string.Format(@"Digest username=""{0}"", realm=""{1}"", nonce=""{2}"", uri=""{3}"", algorithm=MD5, response=""{4}"", qop={5}, nc={6:00000000}, cnonce=""{7}""",
					_user, _realm, _nonce, dir, digestResponse, _qop, _nc, _cnonce);

			}

			/// <summary>
			/// dir is the path and query appended to _host. With a cached challenge under an hour
			/// old, the first request is signed up front; otherwise it goes out unsigned, and a 401
			/// starts the handshake below.
			/// </summary>
			public async Task<string> GrabResponse(string dir)
			{
				string url = _host + dir;
				var u = new Uri(url);
				var myReq = (HttpWebRequest)WebRequest.Create(u);
				if (!string.IsNullOrEmpty(_cnonce))
				{
					if ((DateTime.Now - _cnonceDate).TotalHours < 1)
					{
						myReq.Headers.Add("Authorization", GetDigestHeader(dir));
					}
				}

				HttpWebResponse response = null;
				try
				{
					response = (HttpWebResponse)(await myReq.GetResponseAsync());
				}
				catch (WebException ex)
				{
					// Try to fix a 401 exception by adding a Authorization header
					if ((ex.Response == null) || ((HttpWebResponse)ex.Response).StatusCode != HttpStatusCode.Unauthorized)
					{
						throw;
					}

					// Only a 401 that carries a response gets here. The challenge header is read
					// before the error response is disposed, and a Basic challenge becomes
					// NotDigestAuthException so the caller can fall back.
					var wwwAuthenticateHeader = ex.Response.Headers["WWW-Authenticate"];
					ex.Response.Dispose();
					if (wwwAuthenticateHeader.StartsWith("Basic "))
					{
						// We don't do basic authentication.
						throw new NotDigestAuthException();
					}

					// A new challenge replaces the cached one: nc restarts at 0 and a new client
					// nonce is drawn.
					_realm = GrabHeaderVar("realm", wwwAuthenticateHeader);
					_nonce = GrabHeaderVar("nonce", wwwAuthenticateHeader);
					_qop = GrabHeaderVar("qop", wwwAuthenticateHeader);
					_nc = 0;
					var randomBytes = new byte[4];
					using (var rng = RandomNumberGenerator.Create())
					{
						rng.GetBytes(randomBytes);
					}
					// A random 32-bit value modulo 9876599 is added to 123400, so the client nonce
					// is a decimal string from 123400 to 9999998. For example, 10000000 gives
					// 123400 + 123401 = 246801.
					_cnonce = (123400 + (int)(BitConverter.ToUInt32(randomBytes, 0) % (9999999 - 123400))).ToString();
					_cnonceDate = DateTime.Now;

					// A new request object is built because an HttpWebRequest cannot be sent
					// twice.
					var myReq2 = (HttpWebRequest)WebRequest.Create(u);
					myReq2.Headers.Add("Authorization", GetDigestHeader(dir));
					response = (HttpWebResponse)(await myReq2.GetResponseAsync());
				}
				catch (Exception)
				{
					// just eat it for now..
				}
				// Stays empty when no response object was obtained.
				string result = "";
				if(response != null)
				{
					using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
					{
						result = reader.ReadToEnd();
					}
					response.Dispose();
				}
				return result;
			}
		}
	}

	// Needed to work around some bad headers that Microsoft is sending us
	internal static class HttpFixer
	{
		/// <summary>
		/// Uses reflection on System.Net's non-public configuration type: it reads the static
		/// Section instance and sets its private useUnsafeHeaderParsing field to true for the
		/// process. Returns true only when the assembly, type, instance and field were all found;
		/// if any is missing, it returns false without changing anything.
		/// </summary>
		public static bool SetAllowUnsafeHeaderParsing()
		{
			//Get the assembly that contains the internal class
			Assembly assembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
			if (assembly != null)
			{
				//Use the assembly in order to get the internal type for the internal class
				Type settingsSectionType = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
				if (settingsSectionType != null)
				{
					//Use the internal static property to get an instance of the internal settings class.
					//If the static instance isn't created allready the property will create it for us.
					object anInstance = settingsSectionType.InvokeMember("Section",
					  BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
					if (anInstance != null)
					{
						//Locate the private bool field that tells the framework is unsafe header parsing should be allowed or not
						FieldInfo aUseUnsafeHeaderParsing = settingsSectionType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
						if (aUseUnsafeHeaderParsing != null)
						{
							aUseUnsafeHeaderParsing.SetValue(anInstance, true);
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
