namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// How a device's web server is reached: address, port and scheme. A method made with no
    /// address is not valid.
    /// </summary>
    public class CommunicationMethod
    {
        private readonly string _Scheme = "http";

        public CommunicationMethod()
        {
        }

        public CommunicationMethod(string ip, int port, bool secure)
        {
            IP = ip;
            Port = port;
            _Scheme = secure ? "https" : "http";
        }

        public string IP { get; }

        public int Port { get; }

        public bool IsValid => !string.IsNullOrEmpty(IP);

        /// <summary>
        /// A path with or without its leading '/'; "" is the root.
        /// </summary>
        public System.UriBuilder UriBuilder(string path)
        {
            return new System.UriBuilder(_Scheme, IP, Port, "/" + (path ?? "").TrimStart('/'));
        }

        public System.Uri MakeUri(string path)
        {
            return UriBuilder(path).Uri;
        }
    }
}
