/*
 * Drives two logged-in devices, an expert and a technician, through video-call flows against the
 * shared server fixture, and checks two call classes directly without devices. Each end-to-end
 * fact places a call from incident #1 through Call or Connect, steers both devices with text
 * commands, and waits on screen text, the notification shade or the device log. The polling
 * helpers give up after 20 "wait 1" commands and then fail on their assertion, so a missing text
 * fails the test rather than hanging it. The "device" collection keeps xUnit from running these
 * tests in parallel with others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SkiaSharp;
using Xunit;

namespace RequesterClient.Tests.Jobs
{
    /// <summary>
    /// Video calls: the expert calls tech1 from incident #1, both on a device stand-in, through the
    /// server's hub and the IceLink stand-in.
    /// </summary>
    [Collection("device")]
    public class CallJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Cancelling on the caller returns it to the chat, and the incoming-call page disappears
        /// from the callee within the polling limit.
        /// </summary>
        [Fact]
        public void PlacingACallRingsTheOtherDeviceAndCancelStopsIt()
        {
            // With using var, both devices are disposed when the test ends, even when an assertion
            // fails midway.
            using var caller = LoggedIn("expert@acme.test", "Expert123!");
            using var callee = LoggedIn("tech1@acme.test", "Tech123!");

            // The outgoing page names the callee (Tom Technician), while the callee's incoming
            // page names the caller (Erika Expert).
            var screen = Call(caller);
            Assert.Contains("Calling...", screen);
            Assert.Contains("Tom Technician", screen);
            Assert.Contains("Erika Expert", callee.WaitFor("#incomingCallScreen_answer_button"));

            caller.Do("tap #outgoingCallScreen_cancel_button");

            caller.WaitFor("#chatScreen_call_button");
            // The cancel reaches the other device later than the tap, so its page is polled until
            // gone instead of checked once.
            WaitUntilGone(callee, "IncomingCallPage");
        }

        /// <summary>
        /// The first call is declined in the foreground; the second reaches a backgrounded callee
        /// as a shade notification whose Answer action connects both sides.
        /// </summary>
        [Fact]
        public void DeclineShowsTheCallerNobodyAndTheShadeAnswersACallInTheBackground()
        {
            using var caller = LoggedIn("expert@acme.test", "Expert123!");
            using var callee = LoggedIn("tech1@acme.test", "Tech123!");

            Call(caller);
            callee.WaitFor("#incomingCallScreen_deny_button");
            callee.Do("tap #incomingCallScreen_deny_button");
            // A decline leaves the caller on the ended-call page with this text; closing it
            // returns to the chat, ready for the second call.
            caller.WaitFor("Nobody is available to take the call.");
            caller.Do("tap #endedCallScreen_cancel_button");
            caller.WaitFor("#chatScreen_call_button");

            // Once the callee is in the background, the invitation comes as a notification instead
            // of a page, matching the last fact's ReportIncomingCall trace.
            callee.Do("background");
            caller.Do("tap #chatScreen_call_button");
            var shade = WaitForShade(callee, "is calling...");
            Assert.Contains("[Decline | Answer]", shade);
            // The id read from the shade line lets the notify command pick this notification and
            // press its Answer action.
            callee.Do($"notify {NotificationId(shade, "is calling...")} Answer");

            caller.WaitFor("#conferenceScreen_hangUp_button");
            callee.WaitFor("#conferenceScreen_hangUp_button");
            // Both conference screens can show before the peers connect, so the caller's log is
            // polled for the connected line before hanging up.
            WaitForLog(caller, "is Connected");
            caller.Do("tap #conferenceScreen_hangUp_button");
            callee.WaitFor("EndedCallPage");
        }

        /// <summary>
        /// Toggles microphone, loudspeaker and camera, hands the moderator role to the callee from
        /// its video tile, and checks that the callee's hang-up ends the call for both and posts a
        /// summary into the chat.
        /// </summary>
        [Fact]
        public void InACallTheControlsToggleTheModeratorMovesAndHangingUpLeavesTheSummaryInTheChat()
        {
            using var caller = LoggedIn("expert@acme.test", "Expert123!");
            using var callee = LoggedIn("tech1@acme.test", "Tech123!");
            Connect(caller, callee);

            Assert.Contains("IconCallMicOff", caller.Do("tap #conferenceScreen_microphone_button"));
            Assert.Contains("IconCallSpeakerOff", caller.Do("tap #conferenceScreen_loudspeaker_button"));
            caller.Do("tap #conferenceScreen_camera_button");
            caller.WaitFor("IconCallVideoOn");

            // The remote peer's tile (its initials) offers the hand-over.
            var screen = caller.Tap(caller.Do("show"), "Tap \"TT\"");
            // The sheet's item is the element right before its label.
            caller.Do("tap " + (int.Parse(Device.Number(screen, "Make moderator")) - 1));
            // The new moderator's hang-up then ends the call on both devices.
            callee.WaitFor("You are now the moderator.");

            callee.Do("tap #conferenceScreen_hangUp_button");
            Assert.Contains("The call has ended.", caller.WaitFor("EndedCallPage"));
            callee.WaitFor("The call has ended.");
            caller.Do("tap #endedCallScreen_cancel_button");
            // The summary's duration follows "ended after" and varies between runs, so only the
            // fixed prefix is matched.
            caller.WaitFor("Call started by Erika Expert with Tom Technician ended after");
        }

        /// <summary>
        /// Freezing stops the caller's camera, a snapshot is sent to the incident, and a second
        /// snapshot whose prompt is dismissed is checked to be deleted from the cache folder.
        /// </summary>
        [Fact]
        public void TheSharerFreezesItsCameraAndPostsASnapshotIntoTheChat()
        {
            using var caller = LoggedIn("expert@acme.test", "Expert123!");
            using var callee = LoggedIn("tech1@acme.test", "Tech123!");
            Connect(caller, callee);
            caller.Do("tap #conferenceScreen_camera_button");
            caller.WaitFor("IconCallVideoOn");

            caller.Do("tap #conferenceScreen_freeze_button");
            // The stopped camera stream shows only in the log, so the log is polled for it.
            WaitForLog(caller, "Camera stream stopped");
            var screen = caller.Do("tap #conferenceScreen_snapshot_button");
            screen = caller.WaitFor("Tap here to send the screenshot to the incident.");
            // The banner is the element right before its label.
            caller.Do("tap " + (int.Parse(Device.Number(screen, "Tap here to send the screenshot")) - 1));

            WaitForLog(caller, "Invoking 'SendIncidentMessage'");

            // A snapshot whose prompt is closed without sending is deleted with it.
            var cache = Path.Combine(caller.DataFolder, "cache");
            // The files present after the sent snapshot are recorded so the next snapshot can be
            // found as the difference.
            var sent = Directory.GetFiles(cache, "snapshot_*.png");
            Thread.Sleep(1000);
            caller.Do("tap #conferenceScreen_snapshot_button");
            caller.WaitFor("Tap here to send the screenshot to the incident.");
            // Exactly one new snapshot file must exist for the unsent prompt; none or two would
            // fail here.
            var unsent = Assert.Single(Directory.GetFiles(cache, "snapshot_*.png").Except(sent));
            caller.Do("tap #allPages_notificationItemCrossIcon_image");
            // The deletion is checked only after a wait command, giving the close of the prompt
            // time to take effect.
            caller.Do("wait 1");
            Assert.False(File.Exists(unsent));

            caller.Do("tap #conferenceScreen_hangUp_button");
            callee.WaitFor("EndedCallPage");
        }

        /// <summary>
        /// Lines drawn on either side reach the other, undo and trash act on both, and freeze
        /// toggles the caller's camera icon off and on.
        /// </summary>
        [Fact]
        public void LinesDrawnOnTheLiveVideoReachTheOtherSideAndUndoClearAndFreezeFollow()
        {
            using var caller = LoggedIn("expert@acme.test", "Expert123!");
            using var callee = LoggedIn("tech1@acme.test", "Tech123!");
            Connect(caller, callee);
            caller.Do("tap #conferenceScreen_camera_button");
            // The caller's video goes live on the callee, whose canvas then shows it.
            callee.WaitFor("Canvas \"lines: 0");

            callee.Do("tap #conferenceScreen_draw_button");
            // The three points form one stroke, so the count rises by one; the caller's second
            // stroke then brings both devices to 2.
            Assert.Contains("Canvas \"lines: 1", Draw(callee, "10,10 50,60 100,120"));
            caller.WaitFor("Canvas \"lines: 1");
            caller.Do("tap #conferenceScreen_draw_button");
            Assert.Contains("Canvas \"lines: 2", Draw(caller, "200,200 250,260"));
            callee.WaitFor("Canvas \"lines: 2");

            // Undo on the callee drops both devices from 2 to 1; trash on the caller clears both
            // to 0.
            Assert.Contains("Canvas \"lines: 1", callee.Do("tap #conferenceScreen_undo_button"));
            caller.WaitFor("Canvas \"lines: 1");
            caller.Do("tap #conferenceScreen_trash_button");
            caller.WaitFor("Canvas \"lines: 0");
            callee.WaitFor("Canvas \"lines: 0");

            // Freezing holds the caller's camera on its frame; unfreezing starts it again.
            caller.Do("tap #conferenceScreen_freeze_button");
            caller.WaitFor("IconCallVideoOff");
            caller.Do("tap #conferenceScreen_freeze_button");
            caller.WaitFor("IconCallVideoOn");
            caller.Do("tap #conferenceScreen_hangUp_button");
            callee.WaitFor("EndedCallPage");
        }

        /// <summary>
        /// With AR annotations on and a 1280x720 camera chosen on the debug page, a pointer tapped
        /// by the callee is placed and counted on both devices.
        /// </summary>
        [Fact]
        public void APointerTappedOnTheArVideoIsAnchoredByTheSharerAndShownOnBothSides()
        {
            using var caller = LoggedIn("expert@acme.test", "Expert123!");
            using var callee = LoggedIn("tech1@acme.test", "Tech123!");
            // The link turns on the ArAnnotations feature, and the OK tap closes the dialog that
            // confirms it.
            caller.Tap(caller.Do("link rfremote://x/toggleFeature?feature=ArAnnotations"), "\"OK\"");
            // The debug page's 1280x720 camera takes the larger of the two ARCore configs that fit.
            caller.Do("tap #mainScreen_profile_button");
            caller.Tap(caller.WaitFor("#profileScreen_imprint_button"), "#profileScreen_imprint_button");
            caller.Tap(caller.WaitFor("#imprintScreen_selmevex_image"), "#imprintScreen_selmevex_image");
            var debug = caller.Tap(caller.WaitFor("\"Video Call Configuration\""), "\"Video Call Configuration\"");
            caller.Tap(caller.Tap(debug, "Picker \"0x0"), "\"1280x720 @ 30 fps\"");
            // Three backs leave the debug, imprint and profile pages; the incident list is awaited
            // before calling.
            caller.Do("back");
            caller.Do("back");
            caller.Do("back");
            caller.WaitFor("#incidents_incident");
            Connect(caller, callee);
            caller.Do("tap #conferenceScreen_camera_button");
            callee.WaitFor("Canvas \"lines: 0");
            caller.WaitFor("#conferenceScreen_ar_button");

            // A line tool chosen before AR becomes the pointer tool in AR.
            callee.Do("tap #conferenceScreen_draw_button");
            caller.Do("tap #conferenceScreen_ar_button");
            // When AR starts, the callee's draw icon switches to its disabled form, as the line
            // tool gives way to the pointer tool.
            callee.WaitFor("IconEditDrawDisabled");
            // Pointers are taken once the ARCore stand-in has tracked for three seconds.
            callee.WaitFor("Tap on the video to place an annotation.");
            // A single point is a tap rather than a stroke, so it places one pointer, which both
            // devices then count.
            Draw(callee, "500,900");
            caller.WaitFor("pointers: 1");
            callee.WaitFor("pointers: 1");
            Assert.Contains("Using camera config - Camera id: 0 - Image size: 1280x720", caller.Log.ToString());

            caller.Do("tap #conferenceScreen_hangUp_button");
            callee.WaitFor("EndedCallPage");
        }

        /// <summary>
        /// A peer of protocol version 1 joining lowers the call's version from Current to 1, raises
        /// CallVersionChanged with the old version, and FreezeStream is off at 1 though on at
        /// Current.
        /// </summary>
        [Fact]
        public void AnOlderPeerLowersTheCallVersionAndDisablesTheNewerFeatures()
        {
            var expert = new ProfileModel { Id = Guid.NewGuid(), FirstName = "Erika" };
            var older = new ProfileModel { Id = Guid.NewGuid(), FirstName = "Olaf" };
            // The account lambda answers GetUserId with the expert's id; the data lambda answers
            // GetParticipant with the expert's profile for the expert's id and the older profile
            // for any other id; both return null for every other member name.
            var peers = new GroupCallPeerManager(Fake.Of<ILogger>(), Fake.Of<IAccountManager>((name, args) => name == "GetUserId" ? Task.FromResult(expert.Id) : null),
                Fake.Of<IDataManager>((name, args) => name == "GetParticipant" ? Task.FromResult((Guid)args[0] == expert.Id ? expert : older) : null));
            CallVersionChangedEventArgs change = null;
            peers.CallVersionChanged += (s, e) => change = e;

            var incident = new Incident { Creator = expert.Id, Owner = expert.Id };
            incident.AddParticipantId(expert.Id);
            incident.AddParticipantId(older.Id);

            peers.Initialize(incident).Wait();
            // The 1 in the peer's details is the version the call drops to, as CallVersion shows
            // next.
            peers.UpdatePeer(new RemotePeerDetails(older.Id, null, 1, null, null, false), RemotePeerState.Connected).Wait();

            Assert.Equal(1, peers.CallVersion);
            // change is set only by the event handler, so a missing event leaves it null and this
            // line throws.
            Assert.Equal(CallProtocolVersion.Current, change.PreviousVersion);
            Assert.False(CallFeature.FreezeStream.IsEnabledForVersion(peers.CallVersion));
            Assert.True(CallFeature.FreezeStream.IsEnabledForVersion(CallProtocolVersion.Current));
        }

        /// <summary>
        /// Traces DefaultNativeCallManagerExtension through its invitation states with counting
        /// fakes: a notification only when in the background, one navigation when in the
        /// foreground, one dismissal per end state.
        /// </summary>
        [Fact]
        public void OnlyAnIncomingInvitationInTheBackgroundIsShownInTheShadeAndEveryEndDismissesIt()
        {
            var shown = 0;
            var dismissed = 0;
            var navigated = 0;
            // The device lambda reads inForeground on each IsInForeground query, so setting it
            // between reports changes what the extension sees.
            var inForeground = false;
            var extension = new DefaultNativeCallManagerExtension(
                Fake.Of<INavigationServiceAsync>((name, args) =>
                {
                    navigated += name == "NavigateTo" ? 1 : 0;
                    // CurrentPage always answers the incidents page, and navigated counts each
                    // NavigateTo call.
                    return name == "get_CurrentPage" ? NavigationTarget.MainPageIncidentsPage : null;
                }),
                Fake.Of<ILocalNotificationHelper>((name, args) =>
                {
                    shown += name == "ShowLocalInviteToCallNotification" ? 1 : 0;
                    dismissed += name == "DismissLocalCallNotification" ? 1 : 0;
                    return null;
                }),
                Fake.Of<IDeviceManager>((name, args) => name == "get_IsInForeground" ? inForeground : null));
            var invitation = RemoteNotification.Factory.GetInviteToCallNotification(1, "Erika Expert", Guid.NewGuid());

            extension.ReportIncomingCall(invitation, CallInvitationState.InvitationReceived).Wait();
            inForeground = true;
            extension.ReportIncomingCall(invitation, CallInvitationState.InvitationReceived).Wait();
            extension.ReportIncomingCall(invitation, CallInvitationState.ConnectionEstablishing).Wait();
            foreach (var end in new[] { CallInvitationState.InvitationAccepted, CallInvitationState.Connected, CallInvitationState.InvitationCanceled,
                         CallInvitationState.InvitationDeclined, CallInvitationState.CallEnded })
            {
                extension.ReportIncomingCall(invitation, end).Wait();
            }

            // Worked through: the background report shows 1 notification; the foreground report
            // navigates once; ConnectionEstablishing adds nothing; each of the five end states
            // dismisses once, giving 5.
            Assert.Equal(1, shown);
            Assert.Equal(1, navigated);
            Assert.Equal(5, dismissed);
        }

        /// <summary>
        /// Each device logs in as a fresh install before the test continues.
        /// </summary>
        private static Device LoggedIn(string email, string password)
        {
            var device = new Device();
            device.LogInAsNewInstall(email, password);
            // Waiting for this incident text ensures the list has loaded before a test taps an
            // incident.
            device.WaitFor("Pump P-12 makes noise");
            return device;
        }

        /// <summary>Opens incident #1 and taps its camera icon; returns the outgoing-call page.</summary>
        private static string Call(Device caller)
        {
            caller.Do("tap #incidents_incident");
            caller.WaitFor("#chatScreen_call_button");
            caller.Do("tap #chatScreen_call_button");
            return caller.WaitFor("OutgoingCallPage");
        }

        /// <summary>
        /// Returns only when both devices show the conference screen and the caller has logged the
        /// connection, so later steps run on an established call.
        /// </summary>
        private static void Connect(Device caller, Device callee)
        {
            Call(caller);
            callee.WaitFor("#incomingCallScreen_answer_button");
            callee.Do("tap #incomingCallScreen_answer_button");
            caller.WaitFor("#conferenceScreen_hangUp_button");
            callee.WaitFor("#conferenceScreen_hangUp_button");
            WaitForLog(caller, "is Connected");
        }

        /// <summary>One finger along the points on the conference's canvas; returns the screen after it.</summary>
        private static string Draw(Device device, string points)
        {
            // Device.Number finds the canvas's element number on the current screen; the draw
            // command takes it with the points, written as space-separated "x,y" pairs.
            return device.Do($"draw {Device.Number(device.Do("show"), "Canvas")} {points}");
        }

        /// <summary>
        /// Polls up to 20 times while the text is still on screen, then asserts it has gone.
        /// </summary>
        private static void WaitUntilGone(Device device, string text)
        {
            var screen = device.Do("show");
            for (var i = 0; i < 20 && screen.Contains(text); i++)
            {
                screen = device.Do("wait 1");
            }

            Assert.DoesNotContain(text, screen);
        }

        private static string WaitForShade(Device device, string text)
        {
            var shade = device.Do("shade");
            // Each round waits once and reads the shade again; the text read last is returned so
            // its notification id can be parsed.
            for (var i = 0; i < 20 && !shade.Contains(text); i++)
            {
                device.Do("wait 1");
                shade = device.Do("shade");
            }

            Assert.Contains(text, shade);
            return shade;
        }

        /// <summary>The number of the shade's line "(N) id ...: text".</summary>
        private static string NotificationId(string shade, string text)
        {
            var line = shade.Split('\n').First(l => l.Contains(text));
            // For a line "(7) id ...: Erika Expert is calling...", IndexOf(')') is 2, so
            // Substring(1, 1) returns "7"; First cannot throw here, since WaitForShade asserted
            // the text.
            return line.Substring(1, line.IndexOf(')') - 1);
        }

        private static void WaitForLog(Device device, string text)
        {
            // The log is checked before each wait, so a line already logged returns without
            // waiting; after 20 rounds the assertion below fails.
            for (var i = 0; i < 20 && !device.Log.ToString().Contains(text); i++)
            {
                device.Do("wait 1");
            }

            Assert.Contains(text, device.Log.ToString());
        }
    }
}
