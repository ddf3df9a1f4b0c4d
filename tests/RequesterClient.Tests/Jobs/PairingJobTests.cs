/*
 * Runs pairing scenarios end to end and in-process. The end-to-end class drives a Device through
 * login and the pairing page, reads the pairing payload from the screen dump, and starts a
 * separate glasses process; it then checks progress by polling that process's output lines for
 * markers. The expert's side of a chat is simulated by calling the REST API directly, so the phone
 * and glasses receive a real file message. The second class checks the same rules on
 * PairingManager and HostDeviceCallManager. There, a Channel double records every publish and
 * injects incoming messages into whichever handler subscribed to a channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Pairing with glasses: tech1 pairs the glasses stand-in from the profile's Pair-with-glasses page and
    /// hands a call and a file to them.
    /// </summary>
    [Collection("device")]
    public class PairingJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// These texts are matched as substrings of screen dumps, so they must equal the app's
        /// visible wording exactly or every wait on them times out.
        /// </summary>
        private const string PairedDialog = "The smart glasses have been paired.";
        private const string PairedText = "Your smart glasses are paired.";
        private const string NotPairedText = "No smart glasses are paired.";

        /// <summary>
        /// The server fixture is shared by all tests in the class; only its certificate is read
        /// here, and it is passed to each glasses process.
        /// </summary>
        private readonly ServerFixture server;

        public PairingJobTests(ServerFixture server) => this.server = server;

        [Fact]
        public void TheGlassesPairWithTheCodeOnTheProfilePageAndTheAppUnpairsThem()
        {
            using var device = new Device();
            // A using declaration kills the glasses process even when an assertion fails halfway.
            using var glasses = Pair(device);

            // WaitFor returns the first dump containing the text. Tap gets that dump so it can
            // find the target in it, and its result is the next dump.
            var screen = device.Tap(device.WaitFor("\"Close\""), "\"Close\"");
            Assert.Contains(PairedText, screen);

            screen = device.Tap(screen, "#pairDeviceScreen_unpair_button");

            // The glasses log the unpair before the phone's text is checked, so both ends are seen
            // to drop the pairing.
            glasses.WaitFor("* unpaired by the phone");
            Assert.Contains(NotPairedText, device.WaitFor(NotPairedText));
        }

        [Fact]
        public void StoppedGlassesLoseTheConnectionAfterFifteenSecondsWithoutPingAndAreUnpairedAfterAMinute()
        {
            using var device = new Device();
            // There is no using here because disposing the glasses mid-test is the event under
            // test.
            var glasses = Pair(device);
            device.Tap(device.WaitFor("\"Close\""), "\"Close\"");
            // Waiting for a ping first means the phone has seen the glasses alive, so the timers
            // below start from a known recent ping.
            glasses.WaitFor("* ping");

            // Dispose kills the process without any goodbye message, so the phone can only notice
            // through missed pings.
            glasses.Dispose();
            var stopped = Stopwatch.StartNew();

            // The phone pings at most 5 s after the glasses' last ping, and a ping unanswered for
            // 15 s means the connection is lost.
            var screen = device.WaitFor("Connection lost", 30);
            var lost = stopped.Elapsed.TotalSeconds;
            // The window allows for timing slack. The last ping fell up to 5 s before the kill,
            // and the next one comes within 5 s and then waits 15 s unanswered. That gives roughly
            // 15 to 20 s after the kill, widened to 10 to 25 s.
            Assert.InRange(lost, 10, 25);
            screen = device.Tap(screen, "\"Close\"");
            Assert.Contains("The connection to the smart glasses was lost.", screen);
            Assert.Contains("#pairDeviceScreen_unpair_button", screen);

            // One minute after that last ping, the phone gives the pairing up.
            device.WaitFor(NotPairedText, 70);
            // Unpairing follows the last ping by 60 s, while the loss followed it by about 15 s.
            // So the unpair should come about 45 s after the loss, checked as lost + 40 to lost +
            // 50.
            Assert.InRange(stopped.Elapsed.TotalSeconds, lost + 40, lost + 50);
        }

        [Fact]
        public void ACallStartedWithTheGlassesShowsTheActiveCallBannerAndAnImageIsSentToThem()
        {
            using var device = new Device();
            using var glasses = Pair(device);
            var screen = device.Tap(device.WaitFor("\"Close\""), "\"Close\"");
            // Goes back twice, first to the profile page and then to the incident list, where the
            // incident row is tapped.
            screen = device.Tap(screen, "#back_button");
            screen = device.Tap(device.WaitFor("#profileScreen_pairWithGlasses_button"), "#back_button");
            screen = device.Tap(device.WaitFor("Pump P-12 makes noise"), "#incidents_incident");

            screen = device.Tap(device.WaitFor("#chatScreen_call_button"), "#chatScreen_call_button");
            // The choice's list item is the element right before its label.
            device.Do("tap " + (int.Parse(Device.Number(screen, "Call with smart glasses")) - 1));

            // These waits run in order: the glasses are invited, then join, and only then does the
            // phone show its banner, within 3 s.
            glasses.WaitFor("* invited to the call of incident #1");
            glasses.WaitFor("* in the call of incident #1");
            device.WaitFor("#1 - A call is running on your smart glasses.", 3);

            // The returned file id must later appear in the glasses' output, which proves the
            // phone forwarded that exact file.
            var fileId = ExpertSendsAnImage(1);
            screen = device.WaitFor("#chats_their_file");
            // The first tap downloads the file, a tap after that opens it.
            for (var i = 0; i < 20 && !screen.Contains("#imagePreviewScreen_imgName_text"); i++)
            {
                screen = screen.Contains("#chats_their_file") ? device.Tap(screen, "#chats_their_file") : device.Do("wait 1");
            }

            Assert.Contains("#imagePreviewScreen_imgName_text", screen);

            // The preview header's submenu button has no id: the last plain button.
            var submenu = Regex.Matches(screen, @"\[(\d+)\] Button\r?\n").Last().Groups[1].Value;
            screen = device.Do("tap " + submenu);
            device.Do("tap " + (int.Parse(Device.Number(screen, "Send to smart glasses")) - 1));

            // The glasses print the file name and id together with the incident number, so all
            // three are checked in one marker.
            glasses.WaitFor($"* file photo.png ({fileId}) of incident #1");
        }

        /// <summary>
        /// Logs tech1 in on a fresh install, shows the pairing code and gives its payload to the
        /// glasses stand-in.
        /// </summary>
        private Glasses Pair(Device device)
        {
            // A fresh install guarantees no pairing is stored, which the NotPairedText assertion
            // below relies on.
            device.LogInAsNewInstall("tech1@acme.test", "Tech123!");
            device.Tap(device.WaitFor("#mainScreen_profile_button"), "#mainScreen_profile_button");
            var screen = device.Tap(device.WaitFor("#profileScreen_pairWithGlasses_button"), "#profileScreen_pairWithGlasses_button");
            Assert.Contains(NotPairedText, screen);
            device.Tap(device.WaitFor("#pairDeviceScreen_generate_button"), "#pairDeviceScreen_generate_button");

            // The dump shows the code as a line like [n] QR "payload". This takes the first such
            // line and keeps the text between the first quote and the closing quote, dropping a
            // trailing carriage return.
            var qr = device.WaitFor("] QR \"").Split('\n').First(l => l.Contains("] QR \""));
            var payload = qr.Substring(qr.IndexOf('"') + 1).TrimEnd('\r', '"');
            var glasses = new Glasses(payload, server.Certificate);
            // The payload's first space-separated field is what the glasses report having paired
            // with.
            glasses.WaitFor("* paired with " + payload.Split(' ')[0]);
            // Both sides must confirm before the glasses are handed back to the caller.
            device.WaitFor(PairedDialog);
            return glasses;
        }

        /// <summary>
        /// The expert uploads a PNG and posts it into the incident's chat through the REST API, as
        /// the expert's app does.
        /// </summary>
        private static string ExpertSendsAnImage(long incidentId)
        {
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
            // This gets a password-grant token from the identity endpoint on port 5000; the API
            // calls below go to port 5001. The .Result calls block, which is fine in a synchronous
            // test.
            var token = http.PostAsync("https://localhost:5000/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = "ro.client",
                ["client_secret"] = "secret",
                ["username"] = "expert@acme.test",
                ["password"] = "Expert123!",
            })).Result;
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(token.Content.ReadAsStringAsync().Result)["access_token"]);
            // Every later request carries the bearer token and a tortevex-tid header with value 1.
            http.DefaultRequestHeaders.Add("tortevex-tid", "1");

            var image = new ByteArrayContent(Png());
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The upload's form field is named File and its file name is photo.png, which is the
            // name the glasses print later.
            var upload = http.PostAsync("https://localhost:5001/api/0.1/files", new MultipartFormDataContent { { image, "File", "photo.png" } }).Result;
            // EnsureSuccessStatusCode throws on a failed upload, so a bad upload stops the test
            // here rather than at a later wait. Otherwise the new file's id is read from the JSON
            // reply.
            var fileId = (string)JObject.Parse(upload.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)["id"];
            // The chat message has Type File and the uploaded id as Content, which is what makes
            // the phone show a file bubble.
            http.PostAsync($"https://localhost:5001/api/0.1/incidents/{incidentId}/messages",
                new StringContent(new JObject { ["Type"] = "File", ["Content"] = fileId }.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            return fileId;
        }

        /// <summary>An 8 x 8 blue PNG.</summary>
        private static byte[] Png() =>
            Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEUlEQVR4nGPQiFqAFTEMLQkANmxIgVKCRJUAAAAASUVORK5CYII=");

        /// <summary>
        /// The glasses stand-in (stubs/Glasses) started with a pairing code's payload; its output lines are kept.
        /// </summary>
        private sealed class Glasses : IDisposable
        {
            /// <summary>
            /// The process is started once in the constructor and killed by Dispose.
            /// </summary>
            private readonly Process process;
            /// <summary>
            /// Output and error events arrive on thread-pool threads while WaitFor reads on the
            /// test thread, hence a concurrent queue. Lines are only ever added.
            /// </summary>
            private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

            public Glasses(string payload, string certificate)
            {
                // Runs the built glasses assembly through the dotnet host, with redirected streams
                // so its output can be captured.
                var info = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                info.ArgumentList.Add(Paths.Output("stubs/Glasses", "glasses.dll"));
                info.ArgumentList.Add("--cert");
                info.ArgumentList.Add(certificate);
                info.ArgumentList.Add("--qr");
                info.ArgumentList.Add(payload);
                process = Process.Start(info);
                // A null Data signals the end of a stream and is not stored. Both handlers are
                // attached before the Begin calls, so no early line is lost.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            /// <summary>
            /// WaitFor polls every 100 ms over all lines printed so far, so a marker printed before
            /// the call still counts. A repeated marker such as a ping is therefore satisfied by
            /// any earlier occurrence.
            /// </summary>
            public void WaitFor(string text, int seconds = 20)
            {
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (!lines.Any(l => l.Contains(text)))
                {
                    // On timeout, the failure message carries the glasses' whole output for
                    // diagnosis.
                    Assert.True(DateTime.UtcNow < deadline, $"the glasses never printed '{text}':\n" + string.Join("\n", lines));
                    Thread.Sleep(100);
                }
            }

            /// <summary>Switches the glasses off: the process ends without a word to the phone.</summary>
            public void Dispose()
            {
                // The HasExited check lets Dispose run after the process has already ended.
                // Kill(true) also ends any child processes, and WaitForExit makes sure it is gone
                // before the test continues.
                if (!process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
        }
    }

    /// <summary>
    /// The pairing rules, on PairingManager and HostDeviceCallManager with a
    /// recording signalling channel.
    /// </summary>
    public class PairingRulesTests
    {
        /// <summary>
        /// Every channel name is prefixed with this id, both in Receive and in the answers the
        /// managers publish.
        /// </summary>
        private static readonly Guid UserId = Guid.Parse("a0000000-0000-4000-8000-000000000002");

        [Fact]
        public void APairMessageToThisDevicePairsWithItsSenderWhoAloneCanUnpairIt()
        {
            var channel = new Channel();
            var manager = NewPairingManager(channel, new Dictionary<string, string>());
            var states = new List<DevicePairingState>();
            manager.PairStatusChanged += (s, e) => states.Add(e);
            // Connect raises the connection event the manager registered for, after the
            // state-change handler is in place.
            channel.Connect();

            // A pair message addressed to another receiver id is ignored and the state stays
            // NotPaired.
            channel.Receive("/paireddevice", "pairDevice", "someone-else", "glasses-1");
            Assert.Equal(DevicePairingState.NotPaired, manager.State);

            channel.Receive("/paireddevice", "pairDevice", manager.DeviceId, "glasses-1");
            Assert.Equal(DevicePairingState.Paired, manager.State);
            Assert.Equal("glasses-1", manager.PairedDeviceId);
            // Exactly one message is published. It goes back on the user's pairing channel as a
            // pairDevice reply, with the roles swapped so the glasses become the receiver.
            var answer = channel.Sent.Single();
            Assert.Equal(UserId + "/paireddevice", answer.Channel);
            Assert.Equal(new[] { "pairDevice", "glasses-1", manager.DeviceId }, new[] { (string)answer.Payload["Tag"], (string)answer.Payload["ReceiverId"], (string)answer.Payload["SenderId"] });

            // An unpair from a sender other than the paired device leaves the pairing untouched.
            channel.Receive("/paireddevice", "tagPairedDeviceUnpair", manager.DeviceId, "glasses-2");
            Assert.Equal(DevicePairingState.Paired, manager.State);

            channel.Receive("/paireddevice", "tagPairedDeviceUnpair", manager.DeviceId, "glasses-1");
            Assert.Equal(DevicePairingState.NotPaired, manager.State);
            Assert.Equal(string.Empty, manager.PairedDeviceId);
            // Only real transitions raise the event: two changes give two events, and the ignored
            // messages raise none.
            Assert.Equal(new[] { DevicePairingState.Paired, DevicePairingState.NotPaired }, states);
        }

        [Fact]
        public void AStoredPairingStartsAsConnectionLostPingsAtOnceAndAPingOfThePeerRestoresIt()
        {
            var channel = new Channel();
            // The settings start with both ids stored, under the keys the manager reads, so it
            // loads an existing pairing with the glasses.
            var manager = NewPairingManager(channel, new Dictionary<string, string> { ["DevicePairingId"] = "phone", ["DevicePairedId"] = "glasses-1" });
            channel.Connect();

            // A loaded pairing is not assumed live: it starts as ConnectionLost and sends a ping
            // within 2 s.
            Assert.Equal(DevicePairingState.ConnectionLost, manager.State);
            channel.WaitForSent("tagPairedDevicePing", 2);

            channel.Receive("/paireddevice", "tagPairedDevicePing", "phone", "glasses-1");
            Assert.Equal(DevicePairingState.Paired, manager.State);

            // The peer is told when the app goes to the background, so it does not unpair.
            Messenger.Default.Send(new AppDidEnterBackgroundMessage());
            channel.WaitForSent("tagHostAppSuspended", 2);
        }

        [Fact]
        public void ACallStartedOnThePairedGlassesShowsTheBannerUntilTheyReportNoCall()
        {
            var channel = new Channel();
            var shown = new List<Notification>();
            var dismissed = new List<Notification>();
            // Fake.Of dispatches on the called member's name. Each shown or dismissed notification
            // is recorded, and null is returned for everything else.
            var notifications = Fake.Of<INotificationManager>((name, args) =>
            {
                if (name == nameof(INotificationManager.HandleNotification))
                {
                    shown.Add((Notification)args[0]);
                }
                else if (name == nameof(INotificationManager.DismissNotification))
                {
                    dismissed.Add((Notification)args[0]);
                }

                return null;
            });
            // Property getters arrive under their accessor names, such as get_State, so the fake
            // answers as a phone paired with glasses-1.
            var pairing = Fake.Of<IPairingManager>((name, args) =>
                name == "get_DeviceId" ? "phone" : name == "get_PairedDeviceId" ? "glasses-1" : name == "get_State" ? DevicePairingState.Paired : null);
            // The manager is not kept; it is built only so its subscriptions reach the channel
            // when Connect is called.
            new HostDeviceCallManager(Fake.Of<ILogger>(), Account(), channel.Signalling, notifications, Fake.Of<INavigationServiceAsync>(), pairing);
            channel.Connect();

            // A call reported by glasses-2, which is not the paired device, shows nothing.
            channel.Receive("/paireddevice/call", "tagPairedDeviceCallStarted", "phone", "glasses-2", new JObject { ["IncidentId"] = 7 });
            Assert.Empty(shown);

            channel.Receive("/paireddevice/call", "tagPairedDeviceCallStarted", "phone", "glasses-1", new JObject { ["IncidentId"] = 7 });
            var banner = Assert.IsType<LocalAppNotification>(Assert.Single(shown));
            Assert.Equal(LocalAppNotificationType.ActiveCall, banner.Type);
            // The banner title is "#" followed by the incident id, so incident 7 gives "#7".
            Assert.Equal("#7", banner.Title);

            // A state report with IsCallActive true keeps the banner; only false dismisses it, and
            // it must be the same instance that was shown.
            channel.Receive("/paireddevice/call", "tagPairedDeviceCallState", "phone", "glasses-1", new JObject { ["IsCallActive"] = true });
            Assert.Empty(dismissed);

            channel.Receive("/paireddevice/call", "tagPairedDeviceCallState", "phone", "glasses-1", new JObject { ["IsCallActive"] = false });
            Assert.Same(banner, Assert.Single(dismissed));
        }

        private static PairingManager NewPairingManager(Channel channel, Dictionary<string, string> stored)
        {
            // The settings fake is backed by the given dictionary, so values the manager writes
            // are returned by its later reads. A missing key yields the default passed as the
            // second argument.
            var settings = Fake.Of<ISettings>((name, args) =>
            {
                switch (name)
                {
                    case nameof(ISettings.GetValueOrDefault):
                        return stored.TryGetValue((string)args[0], out var value) ? value : args[1];
                    case nameof(ISettings.AddOrUpdateValue):
                        stored[(string)args[0]] = (string)args[1];
                        return true;
                    default:
                        return null;
                }
            });
            var connectivity = Fake.Connected();
            // IsGlass false makes the manager act as the phone side of the pairing.
            var device = Fake.Of<IDeviceManager>((name, args) => name == "get_IsGlass" ? false : null);
            return new PairingManager(channel.Signalling, Fake.Of<ILogger>(), Account(), settings, connectivity, device);
        }

        private static IAccountManager Account() =>
            Fake.Of<IAccountManager>((name, args) => name == nameof(IAccountManager.GetUserId) ? Task.FromResult(UserId) : null);

        /// <summary>
        /// The hub as the managers see it: subscriptions by channel, published payloads recorded.
        /// </summary>
        private sealed class Channel
        {
            /// <summary>
            /// Handlers are keyed by full channel name; subscribing again to the same channel
            /// replaces the earlier handler.
            /// </summary>
            private readonly ConcurrentDictionary<string, Action<string>> subscribers = new ConcurrentDictionary<string, Action<string>>();
            /// <summary>
            /// This holds every handler added through the fake's add_ConnectionChanged accessor.
            /// </summary>
            private EventHandler<ConnectionState> connectionChanged;

            public Channel()
            {
                Signalling = Fake.Of<ISignalling>((name, args) =>
                {
                    switch (name)
                    {
                        case "add_ConnectionChanged":
                            connectionChanged += (EventHandler<ConnectionState>)args[0];
                            return null;
                        // Only the three-argument Subscribe overload is recorded; other calls fall
                        // through and return null.
                        case nameof(ISignalling.Subscribe) when args.Length == 3:
                            subscribers[(string)args[0]] = (Action<string>)args[1];
                            return Task.CompletedTask;
                        // Only string payloads are parsed and queued, each paired with the channel
                        // it was published to.
                        case nameof(ISignalling.Publish) when args[1] is string data:
                            Sent.Enqueue(((string)args[0], JObject.Parse(data)));
                            return Task.CompletedTask;
                        default:
                            return null;
                    }
                });
            }

            public ISignalling Signalling { get; }

            public ConcurrentQueue<(string Channel, JObject Payload)> Sent { get; } = new ConcurrentQueue<(string, JObject)>();

            public void Connect() => connectionChanged?.Invoke(this, ConnectionState.Connected);

            public void Receive(string suffix, string tag, string receiverId, string senderId, JObject extra = null)
            {
                // Builds a message the way the hub delivers it, with tag, user, receiver and
                // sender, plus any extra fields merged in.
                var payload = new JObject { ["Tag"] = tag, ["UserId"] = UserId.ToString(), ["ReceiverId"] = receiverId, ["SenderId"] = senderId };
                payload.Merge(extra);
                // The indexer throws KeyNotFoundException if nothing subscribed to the channel,
                // which fails the test loudly.
                subscribers[UserId + suffix](payload.ToString());
            }

            public void WaitForSent(string tag, int seconds)
            {
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                // Polls every 20 ms until any recorded publish has the tag, including ones sent
                // before the call.
                while (!Sent.Any(s => (string)s.Payload["Tag"] == tag))
                {
                    Assert.True(DateTime.UtcNow < deadline, $"nothing tagged {tag} was published");
                    Thread.Sleep(20);
                }
            }
        }

    }
}
