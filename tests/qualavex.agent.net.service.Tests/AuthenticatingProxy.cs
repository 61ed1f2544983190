using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace qualavex.agent.net.service.Tests
{
    /// <summary>
    /// An HTTP proxy on a free port that answers 407 to every request without its Basic credentials and
    /// hands the others on to the same port on 127.0.0.1, whatever host they name.
    /// </summary>
    public sealed class AuthenticatingProxy : IDisposable
    {
        public const string User = "proxyuser";
        public const string Password = "proxy secret";
        public readonly int Port = RunningService.FreeTcpPort();
        private readonly TcpListener listener;

        public AuthenticatingProxy()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // Each connection runs on its own background thread, so a slow hand-on does not hold
            // up the next request and no thread keeps the test process alive; the catch below ends
            // the accept loop quietly on a SocketException.
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient connection = listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            try
                            {
                                Serve(connection);
                            }
                            catch (Exception)
                            {
                                // A failed hand-on closes the connection, which the service sees as an error.
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        private static void Serve(TcpClient connection)
        {
            using (connection)
            {
                NetworkStream stream = connection.GetStream();
                string[] requestLine = ReadLine(stream).Split(' ');
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                // ReadLine gives "" both for the blank line that ends the headers and at end of
                // stream, so this loop also stops on a connection closed early; a repeated header
                // keeps its last value.
                while ((line = ReadLine(stream)) != "")
                {
                    headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                }
                string length;
                // Only a Content-Length body is read; without that header the body is empty.
                byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                for (int read = 0; read < body.Length; read += stream.Read(body, read, body.Length - read))
                {
                }
                string credentials;
                // A missing header or any value other than Basic plus the Base64 of User:Password
                // gets the 407, after which the using closes the connection.
                if (!headers.TryGetValue("Proxy-Authorization", out credentials) || credentials != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(User + ":" + Password)))
                {
                    Write(stream, "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"", new byte[0]);
                    return;
                }
                Uri target = new Uri(requestLine[1]);
                HttpWebRequest forward = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + target.Port + target.PathAndQuery);
                forward.Method = requestLine[0];
                forward.Proxy = null;
                if (body.Length > 0)
                {
                    forward.ContentType = headers["Content-Type"];
                    using (Stream content = forward.GetRequestStream())
                    {
                        content.Write(body, 0, body.Length);
                    }
                }
                // GetResponse throws a WebException on an error status, so a 4xx or 5xx from the
                // broker reaches the service as a closed connection; the status line always says
                // OK, and MD5 is the only header passed back.
                using (HttpWebResponse response = (HttpWebResponse)forward.GetResponse())
                using (MemoryStream content = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(content);
                    Write(stream, (int)response.StatusCode + " OK" + (response.Headers["MD5"] == null ? "" : "\r\nMD5: " + response.Headers["MD5"]), content.ToArray());
                }
            }
        }

        private static void Write(NetworkStream stream, string statusAndHeaders, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusAndHeaders + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the line is buffered away from the body read
        /// that follows; CR is dropped, so a line may end in CRLF or in LF alone.
        /// </summary>
        private static string ReadLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) != -1 && c != '\n')
            {
                if (c != '\r')
                {
                    line.Append((char)c);
                }
            }
            return line.ToString();
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
