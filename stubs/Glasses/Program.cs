// Stand-in for the smart glasses app (not available here): a plain console program. It takes the pairing QR payload
// "{phone device id} {tenant id} {token}" (RequesterClient.Core PairWithGlassesViewModel), connects to the hub with that token and
// speaks the glasses' side of the pairing channels (RequesterClient.Core DevicePairing): "{userId}/paireddevice" (pair, ping, unpair,
// suspended, resumed) and "{userId}/paireddevice/call" (invite, accept, call started, call state, call ended, file).
// No call media: an invited or accepted call counts as joined at once. It trusts the server's certificate as the system does, or the one given with --cert.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Glasses
{
    internal static class Program
    {
        /// <summary>The system's verdict, or the certificate the user gave the glasses to trust.</summary>
        internal static bool Trusted(X509Certificate certificate, SslPolicyErrors errors, X509Certificate2 trusted)
        {
            return errors == SslPolicyErrors.None
                || (trusted != null && certificate != null && certificate.GetCertHashString() == trusted.GetCertHashString());
        }

        private static async Task<int> Main(string[] args)
        {
            var server = "https://localhost:5001";
            string qr = null;
            X509Certificate2 trusted = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server" && i + 1 < args.Length)
                {
                    server = args[++i];
                }
                else if (args[i] == "--cert" && i + 1 < args.Length)
                {
                    trusted = X509CertificateLoader.LoadCertificateFromFile(args[++i]);
                }
                else if (args[i] == "--qr" && i + 1 < args.Length)
                {
                    qr = args[++i];
                }
                else
                {
                    Console.WriteLine("usage: glasses [--server https://localhost:5001] [--cert server.crt] [--qr \"<device id> <tenant id> <token>\"]");
                    return 2;
                }
            }

            if (qr == null)
            {
                Console.WriteLine("scan: type the pairing code's payload");
                qr = Console.ReadLine();
            }

            var parts = (qr ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
            {
                Console.WriteLine("* not a pairing code: " + qr);
                return 1;
            }

            var glasses = new Glasses(server, trusted, parts[0], parts[1], parts[2]);
            await glasses.Start();
            Console.WriteLine("commands: unpair, hangup (end the call), quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                switch (line.Trim())
                {
                    case "unpair":
                        await glasses.Unpair();
                        break;
                    case "hangup":
                        await glasses.HangUp();
                        break;
                    case "quit":
                        await glasses.Stop();
                        return 0;
                    case "":
                        break;
                    default:
                        Console.WriteLine("commands: unpair, hangup (end the call), quit");
                        break;
                }
            }

            await glasses.Stop();
            return 0;
        }
    }

    /// <summary>
    /// The glasses' end of a pairing: answers a pair message, pings 5 s after pairing and after each ping of the phone,
    /// stops pinging while the phone is suspended, and reports a call as started and its state when asked.
    /// </summary>
    internal sealed class Glasses
    {
        private const int PingDelay = 5000;

        private readonly object sync = new object();
        private readonly string server;
        private readonly X509Certificate2 trusted;
        private readonly string phoneId;
        private readonly string tenantId;
        private readonly string token;
        private readonly string deviceId = Guid.NewGuid().ToString();
        private readonly string userId;
        private readonly Timer pingTimer;

        private HubConnection hub;
        private bool paired;
        private long? callIncidentId;
        private string invitedIncidentId;

        public Glasses(string server, X509Certificate2 trusted, string phoneId, string tenantId, string token)
        {
            this.server = server;
            this.trusted = trusted;
            this.phoneId = phoneId;
            this.tenantId = tenantId;
            this.token = token;
            userId = Claim(token, "sub");
            pingTimer = new Timer(_ => Ping());
        }

        private string PairingChannel => userId + "/paireddevice";

        private string CallChannel => userId + "/paireddevice/call";

        public async Task Start()
        {
            hub = new HubConnectionBuilder()
                .AddNewtonsoftJsonProtocol(options => options.PayloadSerializerSettings = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver() })
                .WithUrl(server + "/communication", options =>
                {
                    options.AccessTokenProvider = () => Task.FromResult(token);
                    options.Headers["rfremote-tid"] = tenantId;
                    options.HttpMessageHandlerFactory = handler =>
                    {
                        if (handler is HttpClientHandler http)
                        {
                            http.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => Program.Trusted(certificate, errors, trusted);
                        }

                        return handler;
                    };
                    options.WebSocketConfiguration = socket => socket.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => Program.Trusted(certificate, errors, trusted);
                })
                .Build();
            hub.On<string, string, string, string, IDictionary<string, string>>("OnNotificationReceived", Received);
            hub.On<string>("OnPersonalNotificationReceived", PersonalNotification);
            await hub.StartAsync();
            await hub.InvokeAsync("Subscribe", PairingChannel);
            await hub.InvokeAsync("Subscribe", CallChannel);
            Console.WriteLine($"* connected as {deviceId} (user {userId}, tenant {tenantId})");

            Console.WriteLine($"* pairing with {phoneId}");
            await Send(PairingChannel, "pairDevice");
        }

        public async Task Unpair()
        {
            await Send(PairingChannel, "tagPairedDeviceUnpair");
            SetUnpaired();
        }

        public async Task HangUp()
        {
            lock (sync)
            {
                callIncidentId = null;
            }

            await Send(CallChannel, "tagPairedDeviceCallEnded");
            Console.WriteLine("* call ended");
        }

        public async Task Stop()
        {
            pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            await hub.DisposeAsync();
        }

        private async Task Received(string senderConnectionId, string channel, string payload, string tag, IDictionary<string, string> records)
        {
            var message = JObject.Parse(payload);
            var messageTag = (string)message["Tag"];
            if (senderConnectionId == hub.ConnectionId || !deviceId.Equals((string)message["ReceiverId"], StringComparison.OrdinalIgnoreCase) ||
                !phoneId.Equals((string)message["SenderId"], StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            switch (messageTag)
            {
                case "pairDevice":
                    bool wasPaired;
                    lock (sync)
                    {
                        wasPaired = paired;
                        paired = true;
                    }

                    if (!wasPaired)
                    {
                        Console.WriteLine($"* paired with {phoneId}");
                        await Send(PairingChannel, "pairDevice");
                        SchedulePing();
                    }

                    break;
                case "tagPairedDevicePing":
                    Console.WriteLine("* ping");
                    SchedulePing();
                    break;
                case "tagPairedDeviceUnpair":
                    Console.WriteLine("* unpaired by the phone");
                    SetUnpaired();
                    break;
                case "tagHostAppSuspended":
                    Console.WriteLine("* phone suspended");
                    pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    break;
                case "tagHostAppResumed":
                    Console.WriteLine("* phone resumed");
                    SchedulePing();
                    break;
                case "tagPairedDeviceInviteCall":
                    Console.WriteLine($"* invited to the call of incident #{message["IncidentId"]}");
                    await CallStarted((long)message["IncidentId"]);
                    break;
                case "tagPairedDeviceAcceptCall":
                    string incoming;
                    lock (sync)
                    {
                        incoming = invitedIncidentId;
                    }

                    Console.WriteLine($"* accepting the incoming call of incident #{incoming}");
                    if (long.TryParse(incoming, out var incidentId))
                    {
                        await CallStarted(incidentId);
                    }

                    break;
                case "tagPairedDeviceCallState":
                    long? active;
                    lock (sync)
                    {
                        active = callIncidentId;
                    }

                    await Send(CallChannel, "tagPairedDeviceCallState", new JObject { ["IsCallActive"] = active.HasValue });
                    break;
                case "tagPairedDeviceFile":
                    Console.WriteLine($"* file {message["FileName"]} ({message["FileId"]}) of incident #{message["IncidentId"]}, created {message["CreateDate"]}");
                    break;
            }
        }

        /// <summary>
        /// An incoming call reaches every device of the user; the glasses keep its incident for an accept from the phone.
        /// </summary>
        private void PersonalNotification(string payload)
        {
            var notification = JsonConvert.DeserializeObject<Dictionary<string, string>>(payload);
            if (notification.TryGetValue("type", out var type) && (type == "100" || type == "CallRequest") && notification.TryGetValue("incidentId", out var incidentId))
            {
                lock (sync)
                {
                    invitedIncidentId = incidentId;
                }
            }
        }

        private async Task CallStarted(long incidentId)
        {
            lock (sync)
            {
                callIncidentId = incidentId;
            }

            await Send(CallChannel, "tagPairedDeviceCallStarted", new JObject { ["IncidentId"] = incidentId });
            Console.WriteLine($"* in the call of incident #{incidentId}");
        }

        private void SetUnpaired()
        {
            lock (sync)
            {
                paired = false;
            }

            pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Console.WriteLine("* not paired");
        }

        private void SchedulePing()
        {
            lock (sync)
            {
                if (paired)
                {
                    pingTimer.Change(PingDelay, Timeout.Infinite);
                }
            }
        }

        private async void Ping()
        {
            await Send(PairingChannel, "tagPairedDevicePing");
        }

        private async Task Send(string channel, string tag, JObject extra = null)
        {
            var payload = new JObject { ["Tag"] = tag, ["UserId"] = userId, ["SenderId"] = deviceId, ["ReceiverId"] = phoneId };
            if (extra != null)
            {
                payload.Merge(extra);
            }

            try
            {
                await hub.SendAsync("Publish", channel, payload.ToString(Formatting.None), string.Empty);
            }
            catch (Exception e)
            {
                Console.WriteLine("* send failed: " + e.Message);
            }
        }

        private static string Claim(string jwt, string name)
        {
            var body = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
            return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body)))[name];
        }
    }
}
