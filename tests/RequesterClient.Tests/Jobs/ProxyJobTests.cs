/*
 * Starts a local tinyproxy with basic authentication as a shared fixture, and starts Device
 * sessions whose HTTPS proxy is set to it. This exercises the proxy login popup and the handling
 * of right and wrong credentials end to end. A third test runs in process: ApiService uses a
 * handler double that fails the first request as .NET reports a 407 on an HTTPS tunnel, and the
 * test checks that credentials are set up and the request is retried once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity;
using Plugin.Settings;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Service.Api;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// tinyproxy (Debian's package; .ci needs `apt-get install -y tinyproxy`) with basic authentication on a
    /// free loopback port, from a config file written to a temp folder.
    /// </summary>
    public sealed class TinyproxyFixture : IDisposable
    {
        /// <summary>
        /// The fixture writes these credentials into the proxy's BasicAuth line, and the tests type
        /// them into the popup.
        /// </summary>
        public const string User = "proxyuser";
        public const string Password = "proxy-secret";

        private readonly Process process;

        public TinyproxyFixture()
        {
            // The first existing binary among the usual install paths is used; if none exists, the
            // fixture fails with an install hint.
            var tinyproxy = new[] { "/usr/bin/tinyproxy", "/usr/sbin/tinyproxy", "/usr/local/bin/tinyproxy" }.FirstOrDefault(File.Exists);
            Assert.True(tinyproxy != null, "tinyproxy is not installed; the proxy jobs need it: apt-get install -y tinyproxy");

            var folder = Paths.NewFolder("tinyproxy");
            // Binding port 0 lets the OS pick a free loopback port. The listener is stopped right
            // away so tinyproxy can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = Path.Combine(folder, "tinyproxy.conf");
            File.WriteAllText(config, $"Port {Port}\nListen 127.0.0.1\nTimeout 60\nMaxClients 50\nBasicAuth {User} {Password}\n" +
                                      $"LogLevel Info\nLogfile \"{folder}/tinyproxy.log\"\nPidFile \"{folder}/tinyproxy.pid\"\n");
            // -d keeps tinyproxy in the foreground, so the started process is the proxy itself and
            // Kill reaches it.
            process = Process.Start(new ProcessStartInfo(tinyproxy, $"-d -c {config}"));
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Polls with TCP connects every 100 ms until the proxy accepts. It fails if the
            // process exits or 10 s pass first.
            while (!Listening())
            {
                Assert.False(process.HasExited || DateTime.UtcNow > deadline, "tinyproxy did not start");
                Thread.Sleep(100);
            }
        }

        public int Port { get; }

        /// <summary>
        /// A device whose system proxy is this one (HTTPS_PROXY, which .NET's default proxy reads at start).
        /// </summary>
        public Device StartDevice()
        {
            // The three variables are saved and restored in finally, so only the Device created
            // inside sees the proxy and later processes inherit the old values.
            var saved = new[] { "HTTPS_PROXY", "NO_PROXY", "no_proxy" }.ToDictionary(n => n, Environment.GetEnvironmentVariable);
            try
            {
                Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{Port}");
                // Both spellings of the no-proxy list are cleared, so loopback traffic is not
                // exempted from the proxy.
                Environment.SetEnvironmentVariable("NO_PROXY", null);
                Environment.SetEnvironmentVariable("no_proxy", null);
                return new Device();
            }
            finally
            {
                foreach (var variable in saved)
                {
                    Environment.SetEnvironmentVariable(variable.Key, variable.Value);
                }
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
        }

        private bool Listening()
        {
            try
            {
                // Any successful connect counts as listening; the client is closed right away.
                using var client = new TcpClient("127.0.0.1", Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Proxy authentication behind an authenticating proxy set as the system proxy, and the rule it rests on.
    /// </summary>
    [Collection("device")]
    public class ProxyJobTests : IClassFixture<ServerFixture>, IClassFixture<TinyproxyFixture>
    {
        private readonly TinyproxyFixture proxy;

        /// <summary>
        /// Only the proxy fixture is injected; ServerFixture is still created for the class through
        /// its IClassFixture declaration.
        /// </summary>
        public ProxyJobTests(TinyproxyFixture proxy)
        {
            this.proxy = proxy;
        }

        [Fact]
        public void TheProxyLoginPopupAppearsOnceAndThenLoginAndTheIncidentListGoThroughTheProxy()
        {
            using var device = proxy.StartDevice();
            EnterProxyCredentials(device, TinyproxyFixture.User, TinyproxyFixture.Password);

            device.LogInAsNewInstall("tech1@acme.test", "Tech123!");
            device.WaitFor("Pump P-12 makes noise");

            // The log line appears exactly once, which shows the popup was answered once and not
            // raised again.
            Assert.Single(Regex.Matches(device.Log.ToString(), "Updated proxy authentication credentials"));
        }

        [Fact]
        public void WrongProxyCredentialsGiveTheAppsConnectionError()
        {
            using var device = proxy.StartDevice();
            EnterProxyCredentials(device, TinyproxyFixture.User, "not-the-secret");

            var screen = device.WaitFor("#loginScreen_logIn_button");
            device.LogIn(screen, "tech1@acme.test", "Tech123!");
            // Wrong credentials end in the generic connection error, and the proxy popup is not
            // shown a second time.
            screen = device.WaitFor("No internet connection.");

            Assert.DoesNotContain("Proxy login", screen);
            Assert.Single(Regex.Matches(device.Log.ToString(), "Updated proxy authentication credentials"));
        }

        [Fact]
        public async Task AProxyRefusingTheHttpsTunnelWith407AsksForProxyCredentialsAndRetriesOnce()
        {
            // Any asset name yields "localhost". The settings go to a new temp file, so no earlier
            // state leaks in.
            ApiConfigurationManager.LoadConfiguration(new Assets("localhost"), new SettingsImplementation(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
            var handler = new TunnelHandler();
            var manager = new CoreRulesTests.HttpManagerDouble(handler, proxySetUp: true);
            var service = new ApiService(Fake.Of<ILogger>(), CrossConnectivity.Current, manager, null);

            var realms = await service.GetRealmsByAppId("app-remote", CancellationToken.None);

            // The second request's "[]" body gives an empty list of realms.
            Assert.Empty(realms);
            // Exactly one credential setup call is made, and its argument is false.
            Assert.Equal(new[] { false }, manager.SetupCalls);
            // Two requests reach the handler: the refused one and a single retry.
            Assert.Equal(2, handler.Requests);
        }

        private static void EnterProxyCredentials(Device device, string user, string password)
        {
            var screen = device.WaitFor("Proxy login", 30);
            // The user name goes into the empty entry and the password into the field shown as a
            // password.
            screen = device.Type(screen, "Entry \"\"", user);
            screen = device.Type(screen, "(password)", password);
            device.Tap(screen, "Button \"OK\"");
        }

        /// <summary>Refuses the first request as .NET reports a proxy's 407 to a CONNECT; answers the others.</summary>
        private sealed class TunnelHandler : HttpMessageHandler
        {
            public int Requests { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (++Requests == 1)
                {
                    // This exception carries the same error kind, message and 407 status that .NET
                    // produces when a proxy refuses a CONNECT.
                    throw new HttpRequestException(HttpRequestError.ProxyTunnelError, "The proxy tunnel request failed with status code '407'.", null, HttpStatusCode.ProxyAuthenticationRequired);
                }

                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("[]", Encoding.UTF8, "application/json") });
            }
        }

        private sealed class Assets : IAssetLoader
        {
            private readonly string environment;

            public Assets(string environment) => this.environment = environment;

            /// <summary>
            /// Every asset name gets the same environment string.
            /// </summary>
            public string LoadStringAsset(string name) => environment;
        }
    }
}
