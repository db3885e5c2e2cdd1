// Part of the stand-in devices: a minimal HTTP/1.1 server, one request a connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TALDEZA.LanviNix.Devices
{
    public class HttpRequest
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string BodyText => Encoding.UTF8.GetString(Body);
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/plain";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static HttpResponse Text(string text, string contentType = "text/plain", int status = 200)
        {
            return new HttpResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }
    }

    internal class HttpServer
    {
        private readonly TcpListener _Listener;
        private readonly Func<HttpRequest, HttpResponse> _Handler;

        public HttpServer(IPEndPoint endpoint, Func<HttpRequest, HttpResponse> handler)
        {
            _Listener = new TcpListener(endpoint);
            _Handler = handler;
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _Listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    var request = ReadRequest(stream);
                    if (request == null)
                    {
                        return;
                    }
                    HttpResponse response;
                    try
                    {
                        response = _Handler(request);
                    }
                    catch (Exception ex)
                    {
                        response = HttpResponse.Text(ex.Message, status: 500);
                    }
                    var head = new StringBuilder($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n");
                    head.Append($"Content-Type: {response.ContentType}\r\nContent-Length: {response.Body.Length}\r\nConnection: close\r\n");
                    foreach (var header in response.Headers)
                    {
                        head.Append($"{header.Key}: {header.Value}\r\n");
                    }
                    head.Append("\r\n");
                    var bytes = Encoding.ASCII.GetBytes(head.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                    if (request.Method != "HEAD")
                    {
                        stream.Write(response.Body, 0, response.Body.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static HttpRequest ReadRequest(NetworkStream stream)
        {
            var head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.Append((char)b);
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var first = lines[0].Split(' ');
            var request = new HttpRequest { Method = first[0] };
            var target = first[1];
            var question = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(question < 0 ? target : target.Substring(0, question)).Trim('/');
            if (question >= 0)
            {
                request.Query = Form(target.Substring(question + 1));
            }
            for (int i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            if (request.Headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(go, 0, go.Length);
            }
            // Only a body sized by Content-Length is read. A request sent with chunked
            // Transfer-Encoding gets an empty Body here and its chunks are left unread on the
            // stream, where an HTTP/1.1 server would decode them.
            if (request.Headers.TryGetValue("Content-Length", out var length))
            {
                request.Body = new byte[int.Parse(length)];
                for (int read = 0; read < request.Body.Length; )
                {
                    int n = stream.Read(request.Body, read, request.Body.Length - read);
                    if (n <= 0)
                    {
                        return null;
                    }
                    read += n;
                }
            }
            return request;
        }

        /// <summary>
        /// Reads a query string or an urlencoded form.
        /// </summary>
        public static Dictionary<string, string> Form(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = eq < 0 ? pair : pair.Substring(0, eq);
                values[Uri.UnescapeDataString(key.Replace('+', ' '))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return values;
        }
    }
}
