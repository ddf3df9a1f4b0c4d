/*
 * Drives full user journeys on a simulated device through the Device helper: each test logs in as
 * a new install, reads the screen as a text listing, taps entries found by label or by their
 * bracketed number, and asserts on the text that comes back. The shared ServerFixture supplies the
 * backend and its stored data. Tests that need state to survive dispose the first Device and open
 * a second on the same data folder. The last test exercises UserActivityTrackerManager directly,
 * without a device.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SkiaSharp;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Settings, legal pages, network status, push registration, presence, deep links, the smart help
    /// overlay and the debug page against the server stand-in, each as a new user of a fresh install.
    /// </summary>
    [Collection("device")]
    public class SettingsJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// One fixture instance is shared by every test in this class, so stopping the server in
        /// one test affects the others until it is started again.
        /// </summary>
        private readonly ServerFixture server;

        public SettingsJobTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void LargeChatFontHoldsAfterARestartAndARemovedCertificateIsAskedForAgain()
        {
            string dataFolder;
            // The first device is disposed before the restart so the second Device can open the
            // same data folder.
            using (var device = new Device())
            {
                dataFolder = device.DataFolder;
                var screen = OpenProfileItem(device, ToMainPage(device), "#profileScreen_settings_button");
                // Device.Number returns the bracketed number of the entry matching the text, so
                // this taps the entry listed right after the font-size button.
                screen = device.Do("tap " + (int.Parse(Device.Number(screen, "#settingsScreen_fontSize_button")) + 1));
                device.Tap(screen, "#Large");
                // Waiting for the button's own label to read Large confirms the choice was
                // applied, not just tapped.
                screen = device.WaitFor("Label \"Large\" #settingsScreen_fontSize_button");

                screen = device.Tap(screen, "Custom certificates");
                Assert.Contains("Subject: CN=localhost", screen);
                screen = device.Tap(screen, "IconTrashDark");
                device.Tap(screen, "\"OK\"");
                // A one-second wait lets the list refresh before checking that the certificate
                // entry is gone.
                Assert.DoesNotContain("Subject: CN=localhost", device.Do("wait 1"));
            }

            // Because the certificate was removed in the first session, this start must prompt to
            // trust it again, while the font setting should still be stored.
            using var restarted = new Device(dataFolder);
            var again = restarted.WaitFor("Untrusted certificate", 30);
            restarted.Tap(again, "\"Trust\"");
            again = restarted.Tap(restarted.WaitFor("#incidents_incident", 30), "#incidents_incident");
            again = restarted.WaitFor("#chats_chats_text");
            // The test expects the chat text to be drawn at size 24 once Large is set.
            Assert.Contains("font size 24", restarted.Do("font " + Device.Number(again, "#chats_chats_text")));
        }

        [Fact]
        public void ImprintEulaAndEachLicenceTextAreShown()
        {
            using var device = new Device();
            var screen = OpenProfileItem(device, ToMainPage(device), "#profileScreen_imprint_button");
            Assert.Contains("Label \"1.0 (1)[Custom]\" #imprintScreen_version_text", screen);
            Assert.Contains("Data protection", screen);

            device.Do("back");
            screen = device.Tap(device.WaitFor("#profileScreen_eula_button"), "#profileScreen_eula_button");
            Assert.Contains("WebView \"End-User License Agreement", device.WaitFor("WebView"));

            device.Do("back");
            screen = device.Tap(device.WaitFor("#profileScreen_licenses_button"), "#profileScreen_licenses_button");
            screen = device.WaitFor("\"IdentityModel\"");
            // Taps the entry just before the IdentityModel label, which opens that licence's text.
            device.Do("tap " + (int.Parse(Device.Number(screen, "\"IdentityModel\"")) - 1));
            screen = device.WaitFor("WebView");
            Assert.Contains("Label \"IdentityModel\" #header_title", screen);
            Assert.Contains("WebView \"Apache License", screen);
        }

        [Fact]
        public void AStoppedServerShowsTheBannerAndTheFailingChecksAndTheServiceChecksPassOnceItIsBack()
        {
            using var device = new Device();
            ToMainPage(device);

            // try/finally restarts the server even if an assertion fails, so later tests that
            // share the fixture still reach it.
            server.Stop();
            try
            {
                var screen = device.WaitFor("No connection to the server.", 30);
                // Taps the entry just before the banner text to open the network status page.
                device.Do("tap " + (int.Parse(Device.Number(screen, "No connection to the server.")) - 1));
                screen = device.Tap(device.WaitFor("#networkstatus_refresh_button"), "Tap \"Services");
                Assert.Contains("Image \"IconCross", screen);
                Assert.Contains("Label \"No connection to the server.\"", screen);
            }
            finally
            {
                server.Start();
            }

            var passing = false;
            // Polls up to 30 rounds of about three seconds each, because the services come back
            // after the server has restarted, not immediately.
            for (var i = 0; i < 30 && !passing; i++)
            {
                var screen = device.Tap(device.Do("wait 2"), "#networkstatus_refresh_button");
                screen = device.Do("wait 1");
                // A check passes when the tick image's entry ends directly before the service
                // label's entry; if "Identity service" is entry 14, the screen must contain the
                // tick image name, a newline and "[14]".
                passing = screen.Contains("IconTick.xml\"\n[" + (int.Parse(Device.Number(screen, "\"Identity service\"")) + "]"))
                    && screen.Contains("IconTick.xml\"\n[" + (int.Parse(Device.Number(screen, "\"Business service\"")) + "]"))
                    && screen.Contains("IconTick.xml\"\n[" + (int.Parse(Device.Number(screen, "\"Web sync\"")) + "]"));
            }

            Assert.True(passing, "the service checks still fail after the server is back");
        }

        [Fact]
        public void ThePushTokenIsRegisteredAtLoginShownOnTheDebugPageAndUnregisteredAtLogout()
        {
            using var device = new Device();
            var screen = ToMainPage(device);
            // The device writes its push token to a file in the data folder, and that file is used
            // to find this install's registration.
            var token = File.ReadAllText(Path.Combine(device.DataFolder, "fcm.token")).Trim();
            // Single throws if the server holds no registration for the token, or more than one.
            var registration = Registrations(server.Data).Single(r => r.Token == token);

            screen = OpenProfileItem(device, screen, "#profileScreen_imprint_button");
            // Tapping the image on the imprint page opens the debug page.
            screen = device.Tap(screen, "#imprintScreen_selmevex_image");
            screen = device.Tap(device.WaitFor("Debug Page"), "Tap \"Push Notifications\"");
            Assert.Contains(token, screen);
            Assert.Contains(registration.RegistrationId, screen);

            device.Do("back");
            // Two backs return from the push section and the debug page to the profile screen.
            device.Do("back");
            device.Tap(device.WaitFor("#profileScreen_logOut_button"), "#profileScreen_logOut_button");
            device.WaitFor("#loginScreen_logIn_button");
            // Logging out must remove the registration, so the token must no longer appear in the
            // server data.
            Assert.DoesNotContain(Registrations(server.Data), r => r.Token == token);
        }

        [Fact]
        public void AnIdleUserIsSeenInactiveByAContactAndAvailableAgainAfterATouch()
        {
            using var technician = new Device();
            ToMainPage(technician);
            // The idle clock starts once the technician reaches the main page, before the expert
            // logs in.
            var idleSince = DateTime.UtcNow;
            using var expert = new Device();
            var screen = expert.Tap(ToMainPage(expert, "expert@acme.test", "Expert123!"), "Tab \"Contacts\"");
            // Carriage returns are removed so the newline in the pattern matches on any platform.
            Assert.Contains("#Available\n  [", expert.WaitFor("Tom Technician").Replace("\r", string.Empty));

            // The tracker's idle time is one minute.
            Thread.Sleep(TimeSpan.FromSeconds(60) - (DateTime.UtcNow - idleSince));
            Assert.True(ReselectContacts(expert, "#Inactive"), "the technician is not shown inactive");

            // Any tap on the technician's screen counts as activity and should end the inactive
            // state.
            technician.Do("tap 1");
            Assert.True(ReselectContacts(expert, "Image \"IconStatusOnline.xml\" #Available\n  [", notContaining: "#Inactive"),
                "the technician is not shown available after a touch");
        }

        [Fact]
        public void DeepLinksTurnOnDiagnosticsAndDeleteTheCredentials()
        {
            string dataFolder;
            using (var device = new Device())
            {
                dataFolder = device.DataFolder;
                ToMainPage(device);
                Assert.Contains("Diagnostics mode is active.", device.Do("link rfremote://x/toggleFeature?feature=DiagnosticsMode"));
                // No assertion follows here; the restart below checks that the credentials are
                // gone.
                device.Do("link rfremote://x/deleteCredentials");
            }

            using var restarted = new Device(dataFolder);
            // Without stored credentials the restarted app must stop at Login instead of opening
            // the main tabs.
            var screen = restarted.WaitFor("#loginScreen_logIn_button", 30);
            Assert.DoesNotContain("Tab \"Incidents\"", screen);
        }

        [Fact]
        public void TheHelpButtonOpensTheOverlayAndATapClosesIt()
        {
            using var device = new Device();
            var screen = ToMainPage(device);
            // The tab bar's renderer reports its buttons' bounds, which the overlay points at, half a second after it shows.
            device.Do("wait 1");
            // Taps the entry right after the filter button, which opens the help overlay.
            screen = device.Do("tap " + (int.Parse(Device.Number(screen, "#mainScreen_filter_button")) + 1));
            Assert.Contains("popup: HelpOverlay", screen);
            // The overlay leaves a hole over each target it points at, the three tab buttons at the screen's bottom among them.
            var shot = Path.Combine(Paths.NewFolder("shot"), "overlay.png");
            device.Do($"shot {Device.Number(screen, "] Tap")} {shot}");
            using (var overlay = SKBitmap.Decode(shot))
            {
                // The points at one, three and five sixths of the width, 28 pixels above the
                // bottom edge, are the centres of three equal tab buttons; on a 1080-wide shot
                // they are x = 180, 540 and 900, and each must be fully transparent.
                Assert.All(new[] { 1, 3, 5 }, sixth => Assert.Equal(0, overlay.GetPixel(overlay.Width * sixth / 6, overlay.Height - 28).Alpha));
                // The screen centre is not a target, so the overlay must cover it with a visible
                // pixel.
                Assert.NotEqual(0, overlay.GetPixel(overlay.Width / 2, overlay.Height / 2).Alpha);
            }

            // Tapping the overlay's own tap entry should close it, and a second later no popup may
            // be listed.
            screen = device.Do("tap " + Device.Number(screen, "] Tap"));
            screen = device.Do("wait 1");
            Assert.DoesNotContain("popup:", screen);
        }

        [Fact]
        public void TheDebugPageShowsTestNotificationsHubStateAndClearsAndRestoresPins()
        {
            using var device = new Device();
            var screen = OpenProfileItem(device, ToMainPage(device), "#profileScreen_imprint_button");
            screen = device.Tap(screen, "#imprintScreen_selmevex_image");

            screen = device.Tap(device.WaitFor("Debug Page"), "Tap \"Feature Config\"");
            // Exactly one line may list the LoggingEnabled label, so a duplicated flag would fail
            // this check.
            Assert.Single(screen.Split('\n'), l => l.Contains("] Label \"LoggingEnabled\""));

            screen = device.Tap(screen, "Tap \"Notifications\"");
            // Taps the entry after the "Remote Notification type:" label to open the type picker.
            screen = device.Do("tap " + (int.Parse(Device.Number(screen, "Remote Notification type:")) + 1));
            screen = device.Tap(screen, "\"ChatMessage\"");
            device.Tap(screen, "Show remote notification");
            screen = device.WaitFor("#allPages_notificationItemMessage_text", 5);
            Assert.Contains("Jon Snow", screen);

            screen = device.Do("tap " + (int.Parse(Device.Number(screen, "Local Notification type:")) + 1));
            screen = device.Tap(screen, "\"ReadOnlyIncident\"");
            device.Tap(screen, "Show local notification");
            device.WaitFor("This incident has not been accepted yet.", 5);

            // Each section is collapsed by tapping its header again before the next one is opened,
            // so only one section's content is listed at a time.
            screen = device.Tap(device.Tap(device.Do("show"), "Tap \"Notifications\""), "Tap \"Signalling Controls\"");
            Assert.Contains("Label \"Connected\"", screen);
            device.Tap(screen, "\"Disconnect\"");
            screen = device.WaitFor("Label \"Disconnected\"", 10);
            device.Tap(screen, "\"Connect\"");
            device.WaitFor("Label \"Connected\"", 10);

            screen = device.Tap(device.Tap(device.Do("show"), "Tap \"Signalling Controls\""), "Tap \"Environment\"");
            // Searches only after the "Certificate pins:" heading, so a CN=localhost shown
            // elsewhere on the page does not count.
            Assert.Contains("CN=localhost", screen.Substring(screen.IndexOf("Certificate pins:")));
            screen = device.Tap(screen, "\"Clear pins\"");
            // Clearing the pins makes the next connection ask for trust again, and trusting it
            // brings the pin back into the list.
            screen = device.WaitFor("Untrusted certificate", 20);
            screen = device.Tap(screen, "\"Trust\"");
            screen = device.Tap(device.WaitFor("Restore pins"), "\"Restore pins\"");
            Assert.Contains("CN=localhost", screen.Substring(screen.IndexOf("Certificate pins:")));
        }

        [Fact]
        public void TheIdleTimerReportsActivityOnceAndOnlyWhileStarted()
        {
            // Runs without a device: the tracker is created with a fake logger, and a counter
            // records each UserActivityChanged event.
            var tracker = new UserActivityTrackerManager(Fake.Of<ILogger>());
            var changes = 0;
            tracker.UserActivityChanged += (s, state) => changes++;

            tracker.TrackUserActive();
            // Activity tracked before Start raises no event.
            Assert.Equal(0, changes);

            tracker.Start();
            tracker.TrackUserActive();
            tracker.TrackUserActive();
            // Two active reports in a row raise only one change, because the state does not change
            // on the second.
            Assert.Equal(1, changes);
            Assert.Equal(UsersActivityState.Active, tracker.LastTrackedUserState);

            tracker.Stop();
            // Stop resets the last state to Undefined.
            Assert.Equal(UsersActivityState.Undefined, tracker.LastTrackedUserState);
        }

        /// <summary>The push registrations the server keeps (registration id, device token).</summary>
        private static (string RegistrationId, string Token)[] Registrations(JObject data) =>
            data["devices"].Select(d => ((string)d["registrationId"], (string)d["device"]["pnsChannelHandle"])).ToArray();

        /// <summary>
        /// Logs in as the default technician unless other credentials are given, then waits up to
        /// 30 seconds for the seeded incident that marks the main page.
        /// </summary>
        private static string ToMainPage(Device device, string email = "tech1@acme.test", string password = "Tech123!")
        {
            device.LogInAsNewInstall(email, password);
            return device.WaitFor("Pump P-12 makes noise", 30);
        }

        private static string OpenProfileItem(Device device, string mainScreen, string item)
        {
            device.Tap(mainScreen, "#mainScreen_profile_button");
            device.Tap(device.WaitFor(item), item);
            // The screen is read after a one-second wait so the opened page has settled.
            return device.Do("wait 1");
        }

        /// <summary>Switches tabs away and back (the list reloads the statuses) until the screen shows the text.</summary>
        private static bool ReselectContacts(Device device, string text, string notContaining = null)
        {
            // Makes up to 30 tries of about a second each, then reports false.
            for (var i = 0; i < 30; i++)
            {
                device.Tap(device.Do("show"), "Tab \"Incidents\"");
                var screen = device.Tap(device.Do("wait 1"), "Tab \"Contacts\"").Replace("\r", string.Empty);
                // Succeeds only when the text is present and, if an excluded text is given, that
                // text is absent.
                if (screen.Contains(text) && (notContaining == null || !screen.Contains(notContaining)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
