// Stand-in for FM.IceLink's Dns, TcpSocket, IceServer and DtlsCertificate: real name resolution, TCP connects and self-signed certificates.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FM.IceLink
{
    public static class Dns
    {
        /// <summary>
        /// Resolves a host name to its addresses; a failed lookup gives an empty list.
        /// </summary>
        public static Future<string[]> Resolve(string name)
        {
            var promise = new Promise<string[]>();
            System.Net.Dns.GetHostAddressesAsync(name).ContinueWith(t =>
            {
                promise.Resolve(t.Status == TaskStatus.RanToCompletion
                    ? t.Result.Select(a => a.ToString()).ToArray()
                    : new string[0]);
            });
            return promise;
        }
    }

    /// <summary>
    /// A TCP socket. With the proxy enabled and a manual proxy host set, connects through it with
    /// HTTP CONNECT (basic credentials when a user name is set).
    /// </summary>
    public class TcpSocket
    {
        private readonly bool ipv6;
        private readonly bool secure;
        private TcpClient client;

        public static bool DisableProxy { get; set; }

        public static string ProxyUsername { get; set; }

        public static string ProxyPassword { get; set; }

        public static string ManualProxyHostname { get; set; }

        public static int ManualProxyPort { get; set; }

        public TcpSocket(bool ipv6, bool isServer, bool secure)
        {
            this.ipv6 = ipv6;
            this.secure = secure;
        }

        /// <summary>
        /// Connects within timeout milliseconds, then calls onSuccess, or onFailure with the error and
        /// whether it timed out.
        /// </summary>
        public void ConnectAsync(string hostname, string ipAddress, int port, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure)
        {
            client = new TcpClient(ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
            var useProxy = !DisableProxy && !string.IsNullOrEmpty(ManualProxyHostname);
            Task.Run(async () =>
            {
                using (var cancellation = new CancellationTokenSource(timeout))
                {
                    try
                    {
                        if (useProxy)
                        {
                            await client.ConnectAsync(ManualProxyHostname, ManualProxyPort, cancellation.Token);
                            await ProxyConnect(hostname, port, cancellation.Token);
                        }
                        else
                        {
                            await client.ConnectAsync(IPAddress.Parse(ipAddress), port, cancellation.Token);
                        }
                    }
                    catch (Exception e)
                    {
                        onFailure?.Invoke(e, cancellation.IsCancellationRequested);
                        return;
                    }
                }
                onSuccess?.Invoke();
            });
        }

        private async Task ProxyConnect(string hostname, int port, CancellationToken cancellation)
        {
            var request = new StringBuilder($"CONNECT {hostname}:{port} HTTP/1.1\r\nHost: {hostname}:{port}\r\n");
            if (!string.IsNullOrEmpty(ProxyUsername))
            {
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ProxyUsername}:{ProxyPassword}"));
                request.Append($"Proxy-Authorization: Basic {credentials}\r\n");
            }
            request.Append("\r\n");
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request.ToString()), cancellation);
            var response = new StringBuilder();
            var buffer = new byte[1];
            while (!response.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(buffer, cancellation) == 0)
                {
                    throw new SocketException((int) SocketError.ConnectionReset);
                }
                response.Append((char) buffer[0]);
            }
            var status = response.ToString().Split(' ');
            if (status.Length < 2 || status[1] != "200")
            {
                throw new Exception("Proxy refused the connection: " + response.ToString().Split('\r')[0]);
            }
        }

        public void Close()
        {
            client?.Dispose();
            client = null;
        }
    }

    public class IceServer
    {
        public IceServer(string url)
        {
            Url = url;
        }

        public IceServer(string url, string username, string password)
        {
            Url = url;
            Username = username;
            Password = password;
        }

        public string Url { get; }

        public string Username { get; }

        public string Password { get; }
    }

    /// <summary>
    /// A self-signed ECDSA certificate valid for 30 days; it counts as expiring in its last day.
    /// </summary>
    public class DtlsCertificate
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

        private DtlsCertificate(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; }

        public bool IsExpired => DateTime.Now >= Certificate.NotAfter;

        public bool IsExpiring => DateTime.Now >= Certificate.NotAfter.AddDays(-1);

        /// <summary>
        /// The SHA-256 fingerprint as colon-separated hex.
        /// </summary>
        public string Fingerprint => string.Join(":", Certificate.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));

        public static DtlsCertificate GenerateCertificate()
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                return Create(key);
            }
        }

        /// <summary>
        /// A new certificate for the old one's key.
        /// </summary>
        public static DtlsCertificate GenerateCertificateFromOldCertificate(DtlsCertificate oldCertificate)
        {
            using (var key = oldCertificate.Certificate.GetECDsaPrivateKey())
            {
                return Create(key);
            }
        }

        private static DtlsCertificate Create(ECDsa key)
        {
            var request = new CertificateRequest("CN=FM.IceLink", key, HashAlgorithmName.SHA256);
            var now = DateTimeOffset.Now;
            return new DtlsCertificate(request.CreateSelfSigned(now.AddMinutes(-5), now.Add(Lifetime)));
        }
    }
}
