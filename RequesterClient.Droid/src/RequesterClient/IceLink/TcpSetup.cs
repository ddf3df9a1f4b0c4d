/*
 * Prepares IceLink's TCP sockets for the local network. SetupTcpProxy copies the system proxy for
 * the business service URL, plus any stored proxy credentials, into TcpSocket's static settings.
 * These settings then apply to TcpSocket as a whole rather than to one socket. CheckIfPortIsOpen
 * resolves an ICE server host and test-connects to its port, reporting true only if the connection
 * succeeds.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FM.IceLink;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Certificates;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace RequesterClient.IceLink
{
    /// <summary>
    /// Tcp setup.
    /// </summary>
    public class TcpSetup : ITcpSetup
    {
        private readonly ILogger logger;
        private readonly ICredentialsManager credentialsManager;
        private readonly ICertificatePinManager certificatePinManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:RequesterClient.IceLink.TcpSetup"/> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public TcpSetup(ILogger logger, ICredentialsManager credentialsManager,
                        ICertificatePinManager certificatePinManager)
        {
            this.logger = logger.Tag(nameof(TcpSetup));
            this.credentialsManager = credentialsManager;
            this.certificatePinManager = certificatePinManager;
        }

        /// <summary>
        /// Checks if port is open. Required for ice firewall checks.
        /// </summary>
        /// <param name="uri">Uri.</param>
        /// <param name="forceSecureConnection">If set to <c>true</c> force secure connection.</param>
        /// <param name="timeOut">Time out.</param>
        /// <param name="customLogger">Custom logger.</param>
        public async Task<bool> CheckIfPortIsOpen(Uri uri, bool forceSecureConnection, int timeOut, ILogger customLogger = null)
        {
            // Without a custom logger, messages go to this class's logger with an extra
            // "PortCheck" tag.
            var log = customLogger ?? logger.Tag("PortCheck");
            log.Verbose("#######################################################");
            // Resolution uses IceLink's own DNS helper, and only the first returned address is
            // tried.
            var addresses = await FM.IceLink.Dns.Resolve(uri.Host).AsTask();
            if (!addresses.Any())
            {
                log.Error($"Port check: Ice DNS (proxy) failed to resolve to any ip address for host: {uri}");
                return false;
            }
            var address = addresses.First();
            log.Verbose($"Port check: Ice DNS (proxy) resolved {uri.Host} to {address}.");
            // Turns the socket's success and failure callbacks into an awaitable result.
            // TrySetResult keeps only the first outcome if both callbacks fire.
            var tcs = new TaskCompletionSource<bool>();
            var socket = new TcpSocket(false, false, forceSecureConnection);
            // The host name is passed along with the resolved address. A timeout also lands in the
            // failure callback, so it yields false.
            socket.ConnectAsync(uri.Host, address, uri.Port, timeOut, () =>
            {
                log.Info($"ICE Port check success {uri}");
                tcs.TrySetResult(true);
            }, (ex, timedOut) =>
            {
                log.Error($"ICE Port check for '{uri}' failed with error.", ex);
                tcs.TrySetResult(false);
            });

            var result = await tcs.Task;
            // Errors from Close are ignored so the connection result is still returned.
            try
            {
                socket.Close();
            }
            catch
            {

            }
            return result;
        }

        /// <summary>
        /// Setups the tcp proxy.
        /// </summary>
        public void SetupTcpProxy()
        {
            var serviceUrl = new Uri(ApiConfigurationManager.BusinessServiceUrl);
            // In .NET, GetProxy returns the destination itself when no proxy applies. So a null
            // result or a URI equal to the service URL means a direct connection.
            var proxy = WebRequest.DefaultWebProxy?.GetProxy(serviceUrl);
            if (proxy == null || serviceUrl.Equals(proxy))
            {
                logger.Debug($"No proxy detected. Skipping tcp socket proxy setup.");
                // Turns proxying off for TcpSocket.
                TcpSocket.DisableProxy = true;
                return;
            }
            // Proxy host setup. Not WebProxy
            var proxyCredentials = credentialsManager.GetProxyCredentials();
            // When no credentials are stored, the username and password settings are left
            // untouched.
            if (proxyCredentials != null)
            {
                TcpSocket.ProxyUsername = proxyCredentials.AccountName;
                TcpSocket.ProxyPassword = proxyCredentials.Password;
            }
            // The host and port of the system proxy URI become the manual proxy target.
            TcpSocket.ManualProxyHostname = proxy.Host;
            TcpSocket.ManualProxyPort = proxy.Port;
            TcpSocket.DisableProxy = false;
            logger.Debug($"Proxy detected. Tcp socket setup completed.");
        }


    }
}
