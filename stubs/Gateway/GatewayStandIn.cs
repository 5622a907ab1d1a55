// Stands in for the payment gateway (api.payment-gateway.example) that receives the SDK's tip
// adjustments, and for the HTTP proxy that leads to it. It listens on 127.0.0.1 (a free port),
// answers "CONNECT api.payment-gateway.example:443" as a proxy would, then speaks TLS inside the
// tunnel with a self-signed certificate for that host name made when it starts. For a POST to
// the tip-adjustment path it does the gateway's check: the `hmac` header must be
// Base64(HMAC-SHA256(UTF-8 secret, body bytes)) for the secret it was started with, and the XML
// body must hold an originalGuid and a non-negative tipAmount; 200 if so, 403 otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Gateway
{
    public sealed class GatewayStandIn : IDisposable
    {
        public const string HostName = "api.payment-gateway.example";
        public const string TipAdjustmentPath = "/sdk/financial/v1/tipadjustment/";

        private readonly byte[] secret;
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly object gate = new object();
        private GatewayRequest lastRequest;
        private int requestCount;
        private bool disposed;

        /// <summary>Starts the gateway; it accepts requests signed with this shared secret.</summary>
        public GatewayStandIn(string sharedSecret)
        {
            secret = Encoding.UTF8.GetBytes(sharedSecret);
            Certificate = MakeCertificate();
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint) listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        /// <summary>The port on 127.0.0.1 that serves as both the proxy and the gateway.</summary>
        public int Port { get; private set; }

        /// <summary>The proxy address to point the process at.</summary>
        public Uri ProxyUri { get { return new Uri("http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture)); } }

        /// <summary>The self-signed certificate for HostName that the gateway presents.</summary>
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>The last request that reached the gateway inside TLS, or null.</summary>
        public GatewayRequest LastRequest { get { lock (gate) { return lastRequest; } } }

        /// <summary>How many requests reached the gateway inside TLS.</summary>
        public int RequestCount { get { lock (gate) { return requestCount; } } }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                foreach (TcpClient client in clients)
                {
                    client.Dispose();
                }
                clients.Clear();
            }
            listener.Stop();
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                CertificateRequest request = new CertificateRequest("CN=" + HostName, key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(HostName);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 made = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(1)))
                {
                    // Round trip through PKCS#12 so the private key is usable by SslStream on every platform.
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
                }
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                lock (gate)
                {
                    if (disposed)
                    {
                        client.Dispose();
                        return;
                    }
                    clients.Add(client);
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            try
            {
                NetworkStream net = client.GetStream();
                Head connect = await ReadHead(net).ConfigureAwait(false);
                if (connect == null)
                {
                    return;
                }
                if (connect.Method != "CONNECT")
                {
                    await WriteStatus(net, 400).ConfigureAwait(false);
                    return;
                }
                if (!string.Equals(connect.Target, HostName + ":443", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteStatus(net, 502).ConfigureAwait(false);
                    return;
                }
                string tunnel = connect.Target;
                await Write(net, "HTTP/1.1 200 Connection Established\r\n\r\n").ConfigureAwait(false);
                using (SslStream tls = new SslStream(net, false))
                {
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate }).ConfigureAwait(false);
                    while (true)
                    {
                        Head head = await ReadHead(tls).ConfigureAwait(false);
                        if (head == null)
                        {
                            return;
                        }
                        string length = head.Header("Content-Length");
                        int size;
                        if (!int.TryParse(length ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out size) || size > 1 << 20)
                        {
                            await WriteStatus(tls, 411).ConfigureAwait(false);
                            return;
                        }
                        if (size > 0 && string.Equals(head.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                        {
                            await Write(tls, "HTTP/1.1 100 Continue\r\n\r\n").ConfigureAwait(false);
                        }
                        byte[] body = new byte[size];
                        await tls.ReadExactlyAsync(body, 0, size).ConfigureAwait(false);
                        int status = Judge(head, body);
                        lock (gate)
                        {
                            lastRequest = new GatewayRequest(tunnel, head.Method, head.Target, head.Headers, Encoding.UTF8.GetString(body), status);
                            requestCount++;
                        }
                        await WriteStatus(tls, status).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is System.Security.Authentication.AuthenticationException)
            {
                // The client went away or gave up on the handshake.
            }
            finally
            {
                lock (gate)
                {
                    clients.Remove(client);
                }
                client.Dispose();
            }
        }

        /// <summary>The gateway's decision on one request inside the tunnel.</summary>
        private int Judge(Head head, byte[] body)
        {
            string host = head.Header("Host");
            if (host == null || !(string.Equals(host, HostName, StringComparison.OrdinalIgnoreCase) || string.Equals(host, HostName + ":443", StringComparison.OrdinalIgnoreCase)))
            {
                return 421;
            }
            if (head.Target != TipAdjustmentPath)
            {
                return 404;
            }
            if (head.Method != "POST")
            {
                return 405;
            }
            string hmac = head.Header("hmac");
            if (hmac == null)
            {
                return 403;
            }
            byte[] given;
            try
            {
                given = Convert.FromBase64String(hmac.Trim());
            }
            catch (FormatException)
            {
                return 403;
            }
            if (!CryptographicOperations.FixedTimeEquals(given, HMACSHA256.HashData(secret, body)))
            {
                return 403;
            }
            XmlDocument xml = new XmlDocument();
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new MemoryStream(body), settings))
                {
                    xml.Load(reader);
                }
            }
            catch (XmlException)
            {
                return 403;
            }
            XmlNode guid = xml.SelectSingleNode("/tipadjustment/originalGuid");
            XmlNode tip = xml.SelectSingleNode("/tipadjustment/tipAmount");
            BigInteger amount;
            if (guid == null || string.IsNullOrWhiteSpace(guid.InnerText) || tip == null
                || !BigInteger.TryParse(tip.InnerText.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out amount)
                || amount < 0)
            {
                return 403;
            }
            return 200;
        }

        private static Task WriteStatus(Stream stream, int status)
        {
            string reason;
            switch (status)
            {
                case 200: reason = "OK"; break;
                case 400: reason = "Bad Request"; break;
                case 403: reason = "Forbidden"; break;
                case 404: reason = "Not Found"; break;
                case 405: reason = "Method Not Allowed"; break;
                case 411: reason = "Length Required"; break;
                case 421: reason = "Misdirected Request"; break;
                default: reason = "Bad Gateway"; break;
            }
            return Write(stream, "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " " + reason + "\r\nContent-Length: 0\r\n\r\n");
        }

        private static async Task Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>Reads a request line and headers; null at end of stream before any byte.</summary>
        private static async Task<Head> ReadHead(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            byte[] one = new byte[1];
            while (bytes.Count < 4 || !(bytes[bytes.Count - 4] == '\r' && bytes[bytes.Count - 3] == '\n' && bytes[bytes.Count - 2] == '\r' && bytes[bytes.Count - 1] == '\n'))
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                {
                    if (bytes.Count == 0)
                    {
                        return null;
                    }
                    throw new IOException("Connection closed inside a request head");
                }
                bytes.Add(one[0]);
                if (bytes.Count > 65536)
                {
                    throw new IOException("Request head too long");
                }
            }
            string[] lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] start = lines[0].Split(' ');
            if (start.Length != 3)
            {
                throw new IOException("Bad request line: " + lines[0]);
            }
            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers.Add(new KeyValuePair<string, string>(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
                }
            }
            return new Head(start[0], start[1], headers);
        }

        private sealed class Head
        {
            public Head(string method, string target, List<KeyValuePair<string, string>> headers)
            {
                Method = method;
                Target = target;
                Headers = headers;
            }

            public readonly string Method;
            public readonly string Target;
            public readonly List<KeyValuePair<string, string>> Headers;

            public string Header(string name)
            {
                return GatewayRequest.Find(Headers, name);
            }
        }
    }
}
