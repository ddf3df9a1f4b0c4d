/*
 * Runs the group video call screen: it turns call, peer, layout, view-permission and media events
 * into bindable properties and commands, and keeps annotations, frozen frames and AR pointers in
 * step with the other peers. Initialize subscribes the handlers and replays the current call
 * state. UpdateConferenceStatesBasedOnCallState hooks up data and media handlers on Initializing
 * and Active, and on Ending it logs usage metrics and detaches them again. Incoming point data
 * enters through PointDataReceived and goes to the line, freeze and AR handlers, with coordinates
 * converted between image space and screen space through MainVideoSize; outgoing data goes out
 * through SendData. The moderator holds the authoritative call state: it sends that state to peers
 * as they connect, and other peers accept it only from the moderator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Plugin.Permissions.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Messages.Serialization;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SkiaSharp;
using TeleService.Shared.Notifications;
using File = System.IO.File;
using Timer = System.Threading.Timer;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference
{
    /// <summary>
    /// Builds on InteractionViewModel and overrides or calls its annotation members (Mode,
    /// ClearAllLines, UndoLine, AddPointer, SendData, RaiseCanAnnotatePropertyChanged), adding
    /// video, freeze, moderator and AR handling around them.
    /// </summary>
    public class ConferenceViewModel : InteractionViewModel
    {
        /// <summary>
        /// JPEG quality on SkiaSharp's 0–100 scale. It is used both for a local frozen frame sent
        /// to peers in FreezeLocalFrame and for the frozen image embedded in the moderator's call
        /// state.
        /// </summary>
        private const int FrozenFrameImageCompressionQuality = 75;

        /// <summary>
        /// Guards waitingForModeratorTcs. EnsureModeratorIsSet creates it,
        /// ModeratorAssignedHandlerImpl completes it, and the Ending branch cancels it, and these
        /// can run from different event threads.
        /// </summary>
        private readonly object waitingForModeratorLock = new object();
        private readonly IGroupCallManager callManager;
        private readonly ISignalling signalling;
        private readonly IConference conference;
        private readonly IConferenceLayout conferenceLayout;
        private readonly IGroupCallPeerManager callPeerManager;
        private readonly IConferenceViewManager conferenceViewManager;
        private readonly IFeatureConfigService featureConfigService;
        private readonly IAccountManager accountManager;
        private readonly ISettings settings;
        private readonly IPermissions permissions;

        /// <summary>
        /// Resume and Suspend enqueue their camera start and stop work here instead of awaiting it
        /// inline, so the lifecycle overrides return at once.
        /// </summary>
        private readonly TaskQueue appForegroundBackgroundTaskQueue;

        /// <summary>
        /// Set by ResetTimer when the call becomes Active. It is the base for the elapsed-time
        /// label and for the CallDuration metric logged on Ending.
        /// </summary>
        private DateTime callStartTime;
        /// <summary>
        /// Created in the Active branch and disposed and nulled in the Ending branch.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Makes SendProtocolVersionCheck broadcast the protocol version message at most once per
        /// call. It is cleared in Reset and on Ending so the next call sends it again.
        /// </summary>
        private bool didSendCurrentProtocolVersion;

        /// <summary>
        /// Backing fields for the frozen frames. A frame counts as frozen only while it is non-null
        /// and not DrawsNothing, so a frame that has been reset but not nulled reads as unfrozen.
        /// </summary>
        private SKBitmap remoteFrameFrozen;
        private SKBitmap localFrameFrozen;

        /// <summary>
        /// Set after a camera toggle completes. On Ending it chooses between the VideoCall and
        /// AudioOnlyCall events.
        /// </summary>
        private bool isVideoUsed = false;
        /// <summary>
        /// Set by NavigateBack when the user leaves while the call is still running. The next
        /// Initialize then takes the short resume path instead of a full setup, and clears the
        /// flag.
        /// </summary>
        private bool isCallActiveInBackground = false;
        /// <summary>
        /// Usage counters reported as metrics in the Ending branch and zeroed in Reset.
        /// </summary>
        private int freezeCount = 0;
        private int frontCameraSwitchCount = 0;
        private int rearCameraSwitchCount = 0;
        private int annotationToggleCount = 0;
        private int lineAnnotationToggleCount = 0;
        private int pointerAnnotationToggleCount = 0;
        /// <summary>
        /// Set when Suspend or NavigateBack stops a playing camera. Resume and the
        /// background-return path of Initialize restart the camera only if this is set and this
        /// user still holds main view permission; they clear it either way.
        /// </summary>
        private bool cameraWasActive = false;

        /// <summary>
        /// Updated only by IsCallManagerReconnecting and cleared when the call turns Active. It
        /// feeds IsBusy.
        /// </summary>
        private bool callManagerIsReconnecting = false;

        /// <summary>
        /// One reused notification instance. AudioRouteChanged dismisses it, rewrites its message
        /// and shows it again, so route changes replace the previous message instead of stacking.
        /// </summary>
        private readonly LocalAppNotification audioOutputChangedNotification =
            new LocalAppNotification(LocalAppNotificationType.System, "", "");

        /// <summary>
        /// Reused AR hint. ShowArNotificationForState swaps its message for each tracking state,
        /// and ArTrackablesUpdated dismisses it once the first anchor appears.
        /// </summary>
        private readonly LocalAppNotification arAnnotationHintNotifcation = new LocalAppNotification(LocalAppNotificationType.Default, string.Empty, AppResources.ArAnnotationsUserGuidanceNotification, default(Func<Task>), default(Func<Task>), 0);

        private bool isPeerDataVisible;

        /// <summary>
        /// Set per snapshot in TakeSnapshotAsync. That method awaits the completion source until
        /// the notification is dismissed or tapped, and DismissSnapshotNotification completes it
        /// early on navigation, reset or call end.
        /// </summary>
        private LocalAppNotification sendSnapshotNotifcation;
        private TaskCompletionSource<bool> sendSnapshotTaskCompletionSource;
        /// <summary>
        /// Created by FreezeRemoteVideo and UnfreezeRemoteVideo. Each cancels itself after 2000 ms,
        /// and the cancel callback clears FreezeBlocked if no frozen-state change has cleared it
        /// earlier.
        /// </summary>
        private CancellationTokenSource freezeRequestCts;
        private CancellationTokenSource unfreezeRequestCts;
        /// <summary>
        /// Colors of AR pointers placed for remote users, keyed by the timestamp ticks passed to
        /// TrackTouchPoint. ArTrackablesUpdated looks colors up by anchor Id and falls back to
        /// Paint.Color when an anchor has no entry.
        /// </summary>
        private readonly Dictionary<long, SKColor> remoteArPointerColors = new Dictionary<long, SKColor>();

        /// <summary>
        /// True on iOS and Android, set in Initialize. GetMainViewMarginsInPixels then clamps
        /// negative main-view offsets to zero before AR coordinates are shifted.
        /// </summary>
        private bool shouldCompensateArMargins;
        /// <summary>
        /// Shared by all callers of EnsureModeratorIsSet that wait at the same time. It is read and
        /// written only under waitingForModeratorLock.
        /// </summary>
        private TaskCompletionSource<bool> waitingForModeratorTcs = null;

        /// <summary>
        /// Stays false until the first anchor arrives in ArTrackablesUpdated. While false, the
        /// Tracking state shows the placement guidance hint; after that the hint stays hidden.
        /// </summary>
        private bool firstArAnnotationPlaced;
        /// <summary>
        /// OnCameraPlayingChanged writes this field directly, not through SelectedVideoConfig, so
        /// reflecting the camera's current config does not trigger UpdateVideoConfig.
        /// </summary>
        private VideoConfig selectedVideoConfig;

        public SafeCommandAsync SubMenuSelected { get; }
        public ICommand HangUpSelected { get; }
        public SafeCommandAsync CameraToggleCommand { get; }
        public SafeCommandAsync CameraFrontBackSwitchCommand { get; }
        public RelayCommand SwapCameraViewsCommand { get; }
        public SafeCommandAsync FreezeCommand { get; }
        public SafeCommandAsync SnapshotCommand { get; }
        public SafeCommandAsync MicrophoneToggleCommand { get; }
        public SafeCommand LoudspeakerToggleCommand { get; }
        public SafeCommandAsync<RemotePeer> RemotePeerSelectedCommand { get; }
        public SafeCommandAsync FeatureComingSoonCommand { get; }
        public SafeCommandAsync ToggleVideoCropModeCommand { get; }
        public SafeCommand ClosePeerDataView { get; }
        public SafeCommandAsync ToggleArCommand { get; }

        /// <summary>
        /// Takes any AnnotationMode as its parameter and passes it to ToggleAnnotationMode. It can
        /// run only while AnnotationPossible (cleared by a protocol mismatch) and CanAnnotate both
        /// hold.
        /// </summary>
        public SafeCommand<AnnotationMode> ToggleAnnotationModeToLineCommand { get; }
        public string ContactInfo { get => contactInfo; set => Set(() => ContactInfo, ref contactInfo, value); }
        public string ElapsedTimeInfo { get => elapsedTimeInfo; set => Set(() => ElapsedTimeInfo, ref elapsedTimeInfo, value); }

        /// <summary>
        /// Value, indicating whether the video call has been started or not.
        /// </summary>
        public bool IsVideoCallInitialized => callManager.CallState == CallState.Active;

        /// <summary>
        /// The comparison with false yields false when the conference or its audio input is null,
        /// so missing media reads as an inactive microphone.
        /// </summary>
        public bool IsMicrophoneActive => conference?.AudioInputMedia?.IsMuted == false;

        public bool VideoStreamActive => conference?.CameraMedia?.IsVideoPlaying == true;

        public AudioOutputType AudioOutputType => conference.AudioOutputMedia.AudioOutputType;

        /// <summary>
        /// Value, indicating whether the call is not yet ready to operate.
        /// </summary>
        public bool IsBusy => !IsVideoCallInitialized || callManagerIsReconnecting;

        /// <summary>
        /// Handles VideoPlayingChanged, which is subscribed on Active and removed on Ending. The
        /// properties and commands that depend on the camera are refreshed on every change, before
        /// the early return for a stopped camera. The try/catch keeps failures of the config lookup
        /// inside this async void handler.
        /// </summary>
        private async void OnCameraPlayingChanged(object sender, bool isPlaying)
        {
            RaisePropertyChanged(nameof(VideoStreamActive));
            RaisePropertyChanged(nameof(IsToggleArPossible));
            RaisePropertyChanged(nameof(IsArButtonVisible));
            this.CameraFrontBackSwitchCommand.RaiseCanExecuteChanged();
            RaiseCanAnnotatePropertyChanged();

            try
            {
                if (!isPlaying)
                {
                    return;
                }
 
                SupportedVideoConfigs = await this.conference.CameraMedia.GetSupportedConfigurations();
                RaisePropertyChanged(nameof(SupportedVideoConfigs));

                var targetConfig = this.conference.CameraMedia.CurrentVideoConfig;
                // Picks the list entry equal to the camera's current config, so the bound
                // selection is an instance from SupportedVideoConfigs. It is null when nothing
                // matches.
                this.selectedVideoConfig = SupportedVideoConfigs.FirstOrDefault(c => c.Equals(targetConfig));
                RaisePropertyChanged(nameof(SelectedVideoConfig));
            }
            catch (Exception e)
            {
                this.Logger.Error("Failed to get supported video configs.", e);
            }
        }

        public bool IsModerator => callPeerManager.IsModerator;

        public bool HasMainViewPermission => conferenceViewManager.HasMainViewPermission;

        /// <summary>
        /// The one freeze button serves both directions; FreezeCommand works out which action
        /// applies.
        /// </summary>
        public bool IsFreezeButtonEnabled => IsFreezeEnabled || IsUnfreezeEnabled;
        /// <summary>
        /// Example: a non-moderator viewing a remote frozen image gets false here and cannot
        /// unfreeze, while the moderator can.
        /// </summary>
        public bool IsUnfreezeEnabled => IsLocalStreamFrozen || (IsRemoteStreamFrozen && IsModerator);

        public ReadOnlyCollection<RemotePeer> CallPeers => callPeerManager.Peers;

        public Incident Incident => callManager.Incident;

        /// <summary>
        /// The first entry of CallPeers is treated as the local user here, in
        /// ArTrackingStateChanged and in RemotePeerSelected. Its color is the annotation color,
        /// with white as the fallback when there are no peers.
        /// </summary>
        public string CurrentAnnotationColor => CallPeers.FirstOrDefault()?.Color ?? "#FFFFFF";

        public ConnectionStats ConnectionStats => conference.ConnectionStats;

        public bool IsPeerDataViewVisible { get => isPeerDataVisible; set => Set(() => IsPeerDataViewVisible, ref isPeerDataVisible, value); }

        public override bool IsBackButtonVisible => true;

        /// <summary>
        /// Used as a busy flag around camera and screen-share operations. Every change re-evaluates
        /// both camera commands, so they grey out while an operation runs.
        /// </summary>
        public bool CameraBlocked
        {
            get => cameraBlocked;
            set
            {
                Set(() => CameraBlocked, ref cameraBlocked, value);
                CameraFrontBackSwitchCommand.RaiseCanExecuteChanged();
                CameraToggleCommand.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Set while a remote freeze or unfreeze request is pending. RaiseFreezePropertyChanged or
        /// the 2000 ms cancellation callback clears it.
        /// </summary>
        public bool FreezeBlocked
        {
            get => freezeBlocked;
            set
            {
                Set(() => FreezeBlocked, ref freezeBlocked, value);
                FreezeCommand.RaiseCanExecuteChanged();
            }
        }

        public bool HasMultipleCameras { get => hasMultipleCameras; private set => Set(() => HasMultipleCameras, ref hasMultipleCameras, value); }

        public bool IsArModeActiveLocally => conference.ArMedia?.IsArModeActive == true;

        /// <summary>
        /// True when any remote peer that owns the main view reports a tracking state other than
        /// Stopped, so Initializing and ReInitializing count as active.
        /// </summary>
        public bool IsArModeActiveRemotely => callPeerManager.RemotePeers.Any(p => p.HasMainViewPermission && p.ArTrackingState != ArTrackingState.Stopped);
        public bool IsArModeActive => IsArModeActiveLocally || IsArModeActiveRemotely;

        /// <summary>
        /// Also needs ArMedia to be present, since IsArSupported is read without a null check.
        /// </summary>
        public bool IsToggleArPossible => IsArButtonVisible && conference.ArMedia.IsArSupported;

        public bool TriggeredArToggle { get; internal set; }

        /// <summary>
        /// Visible when either the feature flag is on or the settings key is present (only key
        /// presence is tested), while video plays, AR is initializing or a toggle is in progress,
        /// and never on UWP. TriggeredArToggle keeps the button visible while the camera restarts
        /// during a toggle.
        /// </summary>
        public bool IsArButtonVisible =>
            (featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.ArAnnotations) ||
             settings.Contains("ArAnnotationsEnabled"))
            && (VideoStreamActive || IsArTrackingInitializing || TriggeredArToggle) && !DeviceManager.IsUWP;

        public bool IsArTrackingInitializing { get; internal set; }

        public ArTrackingState LocalArTrackingState { get; private set; }

        /// <summary>
        /// Assigning the list also recomputes UndoPossible, which is false for null or empty lists.
        /// Assign a new list rather than mutating this one, or UndoPossible is not updated.
        /// </summary>
        public List<Tuple<ArAnchor, SKColor>> ArTrackables
        {
            get => arTrackables;
            private set
            {
                arTrackables = value;
                UndoPossible = value?.Any() ?? false;
            }
        }

        public VideoConfig[] SupportedVideoConfigs { get; private set; }

        /// <summary>
        /// UpdateVideoConfig runs only when Set reports a real change and the value is non-null. It
        /// is not awaited; it logs its own failures.
        /// </summary>
        public VideoConfig SelectedVideoConfig
        {
            get => selectedVideoConfig;
            set
            {
                if (Set(() => SelectedVideoConfig, ref selectedVideoConfig, value) &&
                    value != null)
                {
                    UpdateVideoConfig(value);
                }
            }
        }

        /// <summary>
        /// Screen sharing is offered only on UWP, which is also the one platform where the AR
        /// button is hidden.
        /// </summary>
        public bool ScreenSharingSupported => DeviceManager.IsUWP;

        protected override NavigationTarget NavigationTarget => NavigationTarget.ConferencePage;

        /// <summary>
        /// Determines whether the user may freeze the main view video stream,
        /// based on moderator permission and main view visibility.
        /// </summary>
        private bool IsFreezeEnabled => (conferenceViewManager.HasMainViewPermission || IsModerator) && conferenceLayout.IsMainViewVisible && !conference.ScreenSharingActive;

        /// <summary>
        /// The peer whose video currently fills the main view, or null if nobody holds that
        /// permission.
        /// </summary>
        private RemotePeer MainViewPeer => CallPeers.FirstOrDefault(x => x.HasMainViewPermission);

        /// <summary>
        /// Mirroring applies only to a live front camera. Frozen images, screen sharing and AR all
        /// use unmirrored coordinates. Every conversion between screen and image coordinates below
        /// passes this flag.
        /// </summary>
        private bool MirrorAnnotations => conference.CameraMedia.IsFrontFacing && !conference.ScreenSharingActive && !IsLocalStreamFrozen && !IsRemoteStreamFrozen && !IsArModeActive;

        private List<Tuple<ArAnchor, SKColor>> arTrackables = new List<Tuple<ArAnchor, SKColor>>();

        private string contactInfo;
        private string elapsedTimeInfo;
        private bool cameraBlocked;
        private bool hasMultipleCameras;
        private bool freezeBlocked;

        /// <summary>
        /// Stores the dependencies and builds the commands. CanExecute predicates are evaluated
        /// lazily and refreshed through RaiseCanExecuteChanged calls in the property setters and in
        /// RaiseFreezePropertyChanged.
        /// </summary>
        public ConferenceViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IConference conference, IGroupCallManager callManager,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, ISignalling signalling,
            IConferenceLayout conferenceLayout, IGroupCallPeerManager callPeerManager, IConferenceViewManager conferenceViewManager, IFeatureConfigService featureConfigService, IAccountManager accountManager, IMessenger messenger, ISettings settings,
            IPermissions permissions) :
            base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.conference = conference;
            this.conferenceLayout = conferenceLayout;
            this.callManager = callManager;
            this.signalling = signalling;
            this.callPeerManager = callPeerManager;
            this.conferenceViewManager = conferenceViewManager;
            this.featureConfigService = featureConfigService;
            this.accountManager = accountManager;
            this.settings = settings;
            this.permissions = permissions;
            this.appForegroundBackgroundTaskQueue = new TaskQueue(this.Logger, true);

            // Removes the first ActiveCall notification, if there is one, from this view model's
            // Notifications list.
            var callNotification = Notifications.FirstOrDefault(n => (n as LocalAppNotification)?.Type == LocalAppNotificationType.ActiveCall);
            if (callNotification != null)
            {
                Notifications.Remove(callNotification);
            }

            // Failures to end the call are only logged; the user sees no dialog.
            HangUpSelected = new SafeCommandAsync(async () =>
            {
                try
                {
                    await callManager.EndCallAsync();
                }
                catch (Exception e)
                {
                    this.Logger.Error("Unable to leave conference", e);
                }
            });

            // Turning the camera on asks for OS camera permission, may stop a running screen share
            // after the user confirms, and then requests main view permission. Turning it off
            // clears annotations everywhere and yields the permission. The command is disabled
            // while CameraBlocked is set or while an unfreeze is possible, so a frozen frame must
            // be released first.
            CameraToggleCommand = new SafeCommandAsync(async () =>
            {
                CameraBlocked = true;
                try
                {
                    if (!VideoStreamActive)
                    {
                        // Returning here still runs the finally block, so CameraBlocked is cleared
                        // on every exit path.
                        if (!await permissions.TryAuthorizeMediaUse(Permission.Camera, DialogService))
                        {
                            return;
                        }

                        // Declining the warning dialog leaves the screen share running and the
                        // camera off.
                        if (ScreenSharingSupported && conference.ScreenMedia != null && conference.ScreenMedia.IsScreenShared)
                        {
                            var dialogNextBtn = await DialogService.ShowTwoButtonDialog(AppResources.ScreenSharingActiveNotifcation, AppResources.WarningLabel);
                            if (!dialogNextBtn)
                            {
                                return;
                            }

                            await conference.ScreenMedia.StopScreenShare();
                        }

                        // The request may not grant permission right away, so
                        // HasMainViewPermission is checked after it returns before the old
                        // annotations are cleared.
                        await conferenceViewManager.RequestViewPermission(LocalMediaType.Camera);
                        if (conferenceViewManager.HasMainViewPermission)
                        {
                            ClearAllLines(true);
                            RaiseCanAnnotatePropertyChanged();
                        }
                    }
                    else
                    {
                        // Lines are cleared and sent before yielding, so peers drop annotations
                        // drawn on this video.
                        ClearAllLines(true);
                        await conferenceViewManager.YieldViewPermission();
                    }

                    RaisePropertyChanged(nameof(IsArModeActiveLocally));
                    RaisePropertyChanged(nameof(IsArModeActive));
                    RaisePropertyChanged(nameof(IsArButtonVisible));
                    RaisePropertyChanged(nameof(IsToggleArPossible));

                    // The 500 ms delay keeps CameraBlocked set a little longer (the finally block
                    // runs afterwards), so repeated taps are ignored during that time.
                    await Task.Delay(500);
                    isVideoUsed = true;
                }
                catch (Manager.CallVersionIncompatibleException e)
                {
                    this.Logger.Error("", e);
                    ShowCompatibilityNotification(e.Message);
                }
                catch (Exception ex)
                {
                    this.Logger.Error(ex.Message);
                }
                finally
                {
                    CameraBlocked = false;
                }
            }, () => !CameraBlocked && !IsUnfreezeEnabled);

            // Flips the facing direction and counts the switch by the direction in effect after
            // the switch. It is disabled while local AR runs or the camera is off.
            CameraFrontBackSwitchCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    CameraBlocked = true;
                    ClearAllLines(true);
                    await conference.CameraMedia.SwitchCameraDevice(!this.conference.CameraMedia.IsFrontFacing);
                    if(this.conference != null && this.conference.CameraMedia.IsFrontFacing)
                    {
                        frontCameraSwitchCount++;
                    } 
                    else if (this.conference != null)
                    {
                        rearCameraSwitchCount++;
                    }
                    await Task.Delay(500);
                }
                catch (Exception e)
                {
                    this.Logger.Error(e.Message);
                }
                finally
                {
                    CameraBlocked = false;
                }
            }, () => !CameraBlocked && VideoStreamActive && !IsArModeActiveLocally);

            // The order matters. A frozen local frame is released first; otherwise the local video
            // is frozen if this user owns it. Only when neither applies does a moderator toggle
            // the remote freeze. Example: a moderator watching a technician's stream fails the
            // local checks (no main view permission), so a freeze request goes to that peer.
            FreezeCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    var unfreezeLocalVideo = await TryUnfreezeLocalVideo();
                    if (unfreezeLocalVideo)
                    {
                        return;
                    }

                    var freezeLocalVideo = await TryFreezeLocalVideo();
                    if (freezeLocalVideo)
                    {
                        return;
                    }

                    if (IsModerator)
                    {
                        if (!IsRemoteStreamFrozen)
                        {
                            await FreezeRemoteVideo();
                        }
                        else
                        {
                            await UnfreezeRemoteVideo();
                        }
                    }
                }
                catch (Manager.CallVersionIncompatibleException e)
                {
                    this.Logger.Error("", e);
                    ShowCompatibilityNotification(e.Message);
                }
                catch (Exception e)
                {
                    this.Logger.Debug("Freeze error: " + e.Message);
                    await DialogService.ShowError(AppResources.FreezeErrorMessage);
                }
            }, () => IsFreezeButtonEnabled && !FreezeBlocked);

            // Enabled under the same conditions that let OpenSubMenu add its screen-share or
            // crop-mode entries.
            SubMenuSelected = new SafeCommandAsync(OpenSubMenu, () => ScreenSharingSupported || CanAnnotate);

            // Audio controls wait for an Active call, because the audio media they touch is only
            // wired up then.
            MicrophoneToggleCommand = new SafeCommandAsync(ToggleMicrophone, () => IsVideoCallInitialized);

            LoudspeakerToggleCommand = new SafeCommand(ToggleLoudspeaker, () => IsVideoCallInitialized);

            RemotePeerSelectedCommand = new SafeCommandAsync<RemotePeer>(RemotePeerSelected);

            FeatureComingSoonCommand = new SafeCommandAsync(() => DialogService.ShowSingleButtonDialog(AppResources.FeatureComingSoon, string.Empty));

            ToggleVideoCropModeCommand = new SafeCommandAsync(ToggleVideoCropMode);

            SnapshotCommand = new SafeCommandAsync(TakeSnapshotAsync);

            // Stops the statistics tracking started from RemotePeerSelected along with hiding the
            // panel.
            ClosePeerDataView = new SafeCommand(() =>
            {
                conference.StopTrackingConferenceData();
                IsPeerDataViewVisible = false;
            });

            // Shows a "not supported" dialog instead of toggling whenever the button conditions
            // fail or ArMedia reports no AR support.
            ToggleArCommand = new SafeCommandAsync(async () =>
            {
                if (!IsToggleArPossible)
                {
                    await DialogService.ShowSingleButtonDialog(AppResources.ARModeNotSupported, AppResources.NotSupportedTitle);
                    return;
                }

                await ToggleAr();
            });

            ToggleAnnotationModeToLineCommand = new SafeCommand<AnnotationMode>(ToggleAnnotationMode, () => AnnotationPossible && CanAnnotate);
        }

        /// <summary>
        /// Decodes on the thread pool and hands the bitmap to RemoteFrameFrozen, whose setter
        /// disposes the previous frame and resizes the layout. Failures are logged and swallowed.
        /// </summary>
        internal async Task DecodeReceivedFrozenImageImpl(byte[] imageData)
        {
            try
            {
                RemoteFrameFrozen = await Task.Run(() => SKBitmap.Decode(imageData));
                this.Logger.Debug($"[Receive] Frozen image of size: {imageData.Length} bytes");
            }
            catch (Exception e)
            {
                this.Logger.Error("", e);
            }
        }

        /// <summary>
        /// Moderator-side request. It goes only to the first non-moderator peer that owns the main
        /// view and carries the moderator's own user id, which HandleFreezeImageNotification checks
        /// against the remote peers' moderator flag.
        /// </summary>
        private async Task RequestImageFreezeStateChange(bool toFreeze = true)
        {
            if (Incident == null)
            {
                this.Logger.Warn("Not initialized / Call probably not active!");
                return;
            }

            if (!IsModerator)
            {
                return;
            }

            var sharingPeer = callPeerManager.Peers.FirstOrDefault(peer => !peer.IsModerator && peer.HasMainViewPermission);
            if (sharingPeer == null)
            {
                this.Logger.Warn("Cannot send freeze image notification, no sharing peer other than moderator found!");
                return;
            }

            var userId = await accountManager.GetUserId();
            var notification = toFreeze
                ? RemoteNotification.Factory.GetFreezeImageRequestNotification(userId)
                : RemoteNotification.Factory.GetUnfreezeImageRequestNotification(userId);

            await signalling.PublishToUser(sharingPeer.Profile.Id, notification);
        }

        /// <summary>
        /// Receiving side of a freeze request. It acts only if this user owns the main view and the
        /// sender is a known remote moderator. The local notification is shown even when the freeze
        /// or unfreeze attempt made no change.
        /// </summary>
        private async Task HandleFreezeImageNotification(RemoteNotification remoteNotification)
        {
            if (!HasMainViewPermission)
            {
                this.Logger.Verbose("Cannot freeze/unfreeze, no sharing permission.");
                return;
            }

            var moderator = callPeerManager.RemotePeers.FirstOrDefault(p => p.Profile.Id == remoteNotification.UserId);
            if (moderator == null || !moderator.IsModerator)
            {
                this.Logger.Error("Cannot freeze/unfreeze the image, remote peer not found or not a moderator.");
                return;
            }

            LocalAppNotification freezeImageRequestNotification;

            if (remoteNotification.Type == NotificationType.FreezeImageRequest)
            {
                freezeImageRequestNotification =
                    new LocalAppNotification(
                        LocalAppNotificationType.FreezeImageRequest,
                        string.Empty,
                        AppResources.FreezeStreamRequestedByModeratorMessage);

                await TryFreezeLocalVideo();
            }
            else
            {
                freezeImageRequestNotification =
                    new LocalAppNotification(
                        LocalAppNotificationType.UnfreezeImageRequest,
                        string.Empty,
                        AppResources.UnfreezeStreamRequestedByModeratorMessage);

                await TryUnfreezeLocalVideo();
            }

            await NotificationManager.HandleNotification(freezeImageRequestNotification);
        }

        /// <summary>
        /// Blocks the freeze button until the peer's frozen image arrives (the RemoteFrameFrozen
        /// setter ends in RaiseFreezePropertyChanged, which clears FreezeBlocked) or until 2000 ms
        /// pass.
        /// </summary>
        private async Task FreezeRemoteVideo()
        {
            if (IsRemoteStreamFrozen)
            {
                return;
            }

            freezeRequestCts = new CancellationTokenSource();
            freezeRequestCts.Token.Register(() =>
            {
                FreezeBlocked = false;
                freezeRequestCts.Dispose();
            });
            // The registered callback runs when the timeout fires. It clears the block and
            // disposes this source.
            freezeRequestCts.CancelAfter(2000);
            FreezeBlocked = true;

            await RequestImageFreezeStateChange(true);
        }

        /// <summary>
        /// Same pattern as FreezeRemoteVideo. The block ends when the peer's Unfreeze message
        /// resets the remote frame, or after 2000 ms.
        /// </summary>
        private async Task UnfreezeRemoteVideo()
        {
            if (!IsRemoteStreamFrozen)
            {
                return;
            }

            unfreezeRequestCts = new CancellationTokenSource();
            unfreezeRequestCts.Token.Register(() =>
            {
                FreezeBlocked = false;
                unfreezeRequestCts.Dispose();
            });
            unfreezeRequestCts.CancelAfter(2000);
            FreezeBlocked = true;

            await RequestImageFreezeStateChange(false);
        }

        /// <summary>
        /// Runs on every moderator change. It refreshes moderator-dependent state, wipes lines
        /// locally without sending, turns annotations off and drops frozen frames. A client that
        /// lost the role also stops its camera and screen share. Completing the waiting source last
        /// releases any UpdateFromCallState stuck in EnsureModeratorIsSet.
        /// </summary>
        internal async Task ModeratorAssignedHandlerImpl()
        {
            RaisePropertyChanged(nameof(IsModerator));
            RaisePropertyChanged(nameof(IsFreezeButtonEnabled));
            CameraFrontBackSwitchCommand.RaiseCanExecuteChanged();

            // Passing false clears only this client's copy; every peer receives the same moderator
            // change and clears its own.
            ClearAllLines(false);
            Mode = AnnotationMode.Off;

            if (IsLocalStreamFrozen)
            {
                ResetFrozenFrame(LocalFrameFrozen);
            }

            if (IsRemoteStreamFrozen)
            {
                ResetFrozenFrame(RemoteFrameFrozen);
            }

            // We are no longer the moderator
            if (!callPeerManager.IsModerator)
            {
                if (conference.CameraMedia != null)
                {
                    await conference.CameraMedia.StopCameraInput();
                }
                if (conference.ScreenMedia != null)
                {
                    await conference.ScreenMedia.StopScreenShare();
                }
            }

            await ShowModeratorHandoverLocalNotification();

            RaiseCanAnnotatePropertyChanged();

            // TrySetResult does nothing if the source is already completed, and nothing happens if
            // no one is waiting.
            lock (waitingForModeratorLock)
            {
                waitingForModeratorTcs?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Fire-and-forget. SendCallStateIfModerator catches and logs its own exceptions.
        /// </summary>
        private void ConferencePeerConnected(object sender, RemotePeerDetails e)
        {
            SendCallStateIfModerator(e.PeerUserId);
        }

        /// <summary>
        /// Only the moderator answers. The state sent is: the main view owner (the peer with
        /// permission, or else the moderator), completed lines in image coordinates, the stream
        /// resolution, the owner's AR state and any frozen image as JPEG. It goes only to the given
        /// receiver, so one new peer can catch up without disturbing the others.
        /// </summary>
        private async Task SendCallStateIfModerator(Guid receiverUserId)
        {
            try
            {
                if (!IsModerator)
                {
                    return;
                }

                // An empty Guid means neither a view owner nor a moderator is known, and the
                // receiver could not place the lines, so nothing is sent.
                var mainViewUserId = CallPeers.FirstOrDefault(p => p.HasMainViewPermission)?.Profile.Id ?? callPeerManager.Moderator;
                if (mainViewUserId == Guid.Empty)
                {
                    this.Logger.Error("Unable to get view owner profile GUID. Not sending call state.");
                    return;
                }

                this.Logger.Debug($"Sending Call State to {receiverUserId}");

                // need to cancel all open cancel-able lines first
                foreach (var lineId in InProgressPaths.ToArray())
                {
                    // The loop walks a ToArray copy, so InProgressPaths may change during
                    // CancelLine calls without affecting the enumeration.
                    CancelLine(lineId.Key, true);
                }

                // there can only be one frozen stream at once
                SKBitmap frozenFrame = null;
                // The local frozen frame takes precedence over the remote one.
                if (IsLocalStreamFrozen)
                {
                    frozenFrame = LocalFrameFrozen;
                }
                else if (IsRemoteStreamFrozen)
                {
                    frozenFrame = RemoteFrameFrozen;
                }

                // JPEG encoding starts on the thread pool while the paths are copied and converted
                // below, and is awaited only once its bytes are needed.
                var messageSendImageTask = frozenFrame == null ? null : Task.Run(() => SKImage.FromBitmap(frozenFrame).Encode(SKEncodedImageFormat.Jpeg, FrozenFrameImageCompressionQuality).ToArray());

                // Each SKPath is copied, so converting to image coordinates leaves the on-screen
                // paths untouched.
                var pathsCopy = CompletedPaths.Select(path => Tuple.Create(new SKPath(path.Item1), path.Item2.Color)).ToArray();
                AnnotationHelper.ConvertPathsToImageCoordinates(pathsCopy, MainVideoSize, MirrorAnnotations);
                var imageData = messageSendImageTask == null ? null : await messageSendImageTask;

                var pointData = PointData.CallStateModerator(
                    pathsCopy, mainViewUserId, MainVideoSize.StreamResolution, MainViewPeer?.ArTrackingState, imageData: imageData);

                SendData(pointData, receiverUserId);
            }
            catch (Exception e)
            {
                this.Logger.Error("Exception while sending call state: ", e);
            }
        }

        /// <summary>
        /// If no peer is flagged as moderator, the name is null and string.Format inserts an empty
        /// string in its place.
        /// </summary>
        private async Task ShowModeratorHandoverLocalNotification()
        {
            var notification = new LocalAppNotification(LocalAppNotificationType.ModeratorAssigned, string.Empty, "");

            if (IsModerator)
            {
                notification.Message = AppResources.ModeratorAssignedSelf;
            }
            else
            {
                var moderatorName = CallPeers.FirstOrDefault(p => p.IsModerator)?.Profile.Name;
                notification.Message = string.Format(AppResources.ModeratorAssignedOther, moderatorName) ?? "";
            }

            await NotificationManager.HandleNotification(notification);
        }

        /// <summary>
        /// Any change of main view owner ends local AR, drops both frozen frames and refreshes
        /// annotation availability. Only the AR reset is wrapped in try/catch in this async void
        /// handler.
        /// </summary>
        private async void ViewPermissionChanged(object sender, Guid permissionOwnerUserId)
        {
            if (conference.ArMedia.IsArModeActive)
            {
                try
                {
                    await conference.ArMedia.ResetAr();
                    CleanupAr();
                }
                catch (Exception e)
                {
                    this.Logger.Error("Unable to end AR mode", e);
                }
            }

            // A frozen frame belongs to the previous view owner's video, so it is reset here.
            if (IsLocalStreamFrozen)
            {
                ResetFrozenFrame(LocalFrameFrozen);
            }

            if (IsRemoteStreamFrozen)
            {
                ResetFrozenFrame(RemoteFrameFrozen);
            }

            RaiseCanAnnotatePropertyChanged();
        }

        /// <summary>
        /// Rescales existing lines and pointers from the old on-screen rectangle to the new one, so
        /// they stay on the same spot of the video.
        /// </summary>
        private void ConferenceLayoutUpdated(object sender, ConferenceLayoutUpdatedEventArgs e)
        {
            // An empty position means the layout was not placed yet, so there is no valid
            // rectangle to scale from or to.
            if (e.OldMainVideoSize.Position.IsEmpty || e.NewMainVideoSize.Position.IsEmpty)
            {
                return;
            }

            if (e.OldMainVideoSize.Equals(e.NewMainVideoSize))
            {
                return;
            }

            this.Logger.Verbose($"Updated main conference layout to {e.NewMainVideoSize} from {e.OldMainVideoSize}");

            AnnotationHelper.ConvertPathsToNewScreenCoordinates(AnnotationPaths.Select(p => p.Item1), e.OldMainVideoSize,
                e.NewMainVideoSize);
            AnnotationHelper.ConvertPointersToNewScreenCoordinates(PointersQueue, e.OldMainVideoSize,
                e.NewMainVideoSize);

            OnAnnotationCanvasChanged();
            OnPointerAnnotationCanvasChanged();

            // update the frozen image(s)
            if (IsLocalStreamFrozen || IsRemoteStreamFrozen)
            {
                OnBackgroundCanvasChanged();
            }

            RaiseCanAnnotatePropertyChanged();
        }

        /// <summary>
        /// Builds an action sheet for a tapped peer. Handover is offered only when this user is
        /// moderator and the target is not. The data view needs the logging or diagnostics feature
        /// and a target other than the local peer. With no entries, no sheet is shown.
        /// </summary>
        private async Task RemotePeerSelected(RemotePeer remotePeer)
        {
            var selections = new Dictionary<string, AutomationIdContainer<RemotePeerSelectedAction>>();

            if (IsModerator && !remotePeer.IsModerator)
            {
                selections.Add(AppResources.ModeratorHandover, AutomationIdContainer<RemotePeerSelectedAction>
                    .Create(RemotePeerSelectedAction.HandoverModerator, "remotepeer_optionsHandoverModerator"));
            }

            bool isCurrentUserLocalPeer = CallPeers.FirstOrDefault()?.Profile.Id.Equals(remotePeer.Profile.Id) == true;
            var features = featureConfigService.FeatureConfig;
            if (features.IsFeatureEnabled(ToggleableFeature.LoggingEnabled) || features.IsFeatureEnabled(ToggleableFeature.DiagnosticsMode))
            {
                if (!isCurrentUserLocalPeer)
                {
                    selections.Add(AppResources.ConferenceDataMenuItem, AutomationIdContainer<RemotePeerSelectedAction>
                        .Create(RemotePeerSelectedAction.ShowData, "remotepeer_showData"));
                }
            }

            if (selections.Any())
            {
                var selection = await DialogService.ShowActionSheet(selections);
                if (selection == null)
                {
                    return;
                }

                switch (selection.Element)
                {
                    case RemotePeerSelectedAction.HandoverModerator:
                        await HandoverModerator(remotePeer.Profile.Id);
                        break;

                    case RemotePeerSelectedAction.ShowData:
                        // The panel becomes visible only if tracking for that user actually
                        // started.
                        IsPeerDataViewVisible = conference.TrackConferenceDataOfUser(remotePeer.Profile.Id, remotePeer.Profile.Name);
#pragma warning disable 4014
                        RaisePropertyChanged(nameof(ConnectionStats));
#pragma warning restore 4014
                        break;
                }
            }
        }

        /// <summary>
        /// Failures show the handover error dialog in addition to being logged.
        /// </summary>
        private async Task HandoverModerator(Guid profileId)
        {
            try
            {
                await signalling.HandoverCallModerator(callManager.IncidentCallRoom, profileId);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to transfer moderator to user '{profileId}'", e);
                await DialogService.ShowError(AppResources.ModeratorHandoverError);
            }
        }

        /// <summary>
        /// async void adapter for the ModeratorAssigned event.
        /// </summary>
        private async void ModeratorAssignedHandler(object sender, Guid e)
        {
            await ModeratorAssignedHandlerImpl();
        }

        /// <summary>
        /// Assembles the sub-menu from screen sharing (UWP), the crop mode (only while annotation
        /// is possible) and the flashlight (non-UWP with the camera playing). A cancelled sheet or
        /// an empty menu does nothing.
        /// </summary>
        private async Task OpenSubMenu()
        {
            var actions = new Dictionary<string, AutomationIdContainer<ConferenceSubMenuSelection>>();

            // add action for screen sharing
            if (ScreenSharingSupported)
            {
                actions.Add(AppResources.ScreenSharingSubMenuTitle, 
                    AutomationIdContainer<ConferenceSubMenuSelection>.Create(ConferenceSubMenuSelection.ScreenSharing, "conferenceScreen_screenShare_button"));
            }

            if (CanAnnotate)
            {
                // The entry is labelled with the mode it would switch to. Example: in AspectFit
                // the menu offers VideoAspectFill.
                switch (conferenceLayout.VideoCropMode)
                {
                    case VideoCropMode.AspectFit:
                        actions.Add(AppResources.VideoAspectFill, 
                            AutomationIdContainer<ConferenceSubMenuSelection>.Create(ConferenceSubMenuSelection.CropMode, "conferenceScreen_cropMode_button"));
                        break;

                    case VideoCropMode.AspectFill:
                        actions.Add(AppResources.VideoAspectFit, 
                            AutomationIdContainer<ConferenceSubMenuSelection>.Create(ConferenceSubMenuSelection.CropMode, "conferenceScreen_cropMode_button"));
                        break;
                }
            }

            // Captured before the sheet opens; the flashlight cases use this reference after the
            // user chooses.
            var cameraMedia = this.conference.CameraMedia;

            if (!DeviceManager.IsUWP && cameraMedia?.IsVideoPlaying == true)
            {
                if (cameraMedia.IsFlashlightEnabled)
                {
                    actions.Add(AppResources.OptionTurnOffFlashlight, 
                        AutomationIdContainer<ConferenceSubMenuSelection>.Create(ConferenceSubMenuSelection.FlashlightOff, "conferenceScreen_flashlightoff_button"));
                }
                else
                {
                    actions.Add(AppResources.OptionTurnOnFlashlight, 
                        AutomationIdContainer<ConferenceSubMenuSelection>.Create(ConferenceSubMenuSelection.FlashlightOn, "conferenceScreen_flashlighton_button"));
                }
            }


            if (!actions.Any())
            {
                return;
            }

            var selection = await DialogService.ShowActionSheet(actions);

            if (selection == null)
            {
                return;
            }

            switch (selection.Element)
            {
                case ConferenceSubMenuSelection.ScreenSharing:
                    await StartScreenSharing();
                    break;

                case ConferenceSubMenuSelection.CropMode:
                    await ToggleVideoCropMode();
                    break;

                case ConferenceSubMenuSelection.FlashlightOn:
                    if (cameraMedia != null)
                    {
                        cameraMedia.IsFlashlightEnabled = true;
                    }
                    break;
                case ConferenceSubMenuSelection.FlashlightOff:
                    if (cameraMedia != null)
                    {
                        cameraMedia.IsFlashlightEnabled = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts sharing the current screen
        /// </summary>
        private async Task StartScreenSharing()
        {
            // Returns before the try block, so CameraBlocked is not touched when sharing is
            // already running.
            if (conference.ScreenMedia.IsScreenShared)
            {
                this.Logger.Verbose("Not starting because screensharing is already started");
                return;
            }

            try
            {
                // Uses the field, not the property, to bail out while another camera operation
                // holds the block. This return still passes through the finally block, which
                // clears CameraBlocked.
                if (cameraBlocked)
                {
                    return;
                }

                CameraBlocked = true;

                // The camera is stopped before screen-share permission is requested, because only
                // one local media source is requested for the main view at a time.
                if (VideoStreamActive)
                {
                    await conference.CameraMedia.StopCameraInput();
                }

                await conferenceViewManager.RequestViewPermission(LocalMediaType.ScreenShare);
                if (conferenceViewManager.HasMainViewPermission)
                {
                    ClearAllLines(true);
                    RaiseCanAnnotatePropertyChanged();
                }
            }
            catch (CallVersionIncompatibleException e)
            {
                this.Logger.Error("", e);
                ShowCompatibilityNotification(e.Message);
            }
            catch (MediaException e)
            {
                this.Logger.Error($"Unable to stop camera {MediaType.NoMedia}", e);
                await DialogService.ShowError(AppResources.MediaConferenceErrorMessage);
                return;
            }
            catch (Exception)
            {
                await DialogService.ShowError(AppResources.ScreenShareStartError);
                return;
            }
            finally
            {
                CameraBlocked = false;
            }
        }

        /// <summary>
        /// Returns at once when the moderator is known. Otherwise all concurrent callers await one
        /// shared source, completed by ModeratorAssignedHandlerImpl. If the call ends first, the
        /// source is cancelled and the await throws TaskCanceledException, which
        /// UpdateFromCallState catches.
        /// </summary>
        private async Task EnsureModeratorIsSet()
        {
            // Need to wait to set the moderator.
            Task<bool> waitingForModeratorTask;

            // Reading the moderator and creating the source under the same lock means no caller
            // can miss a completion that happens between the check and the wait.
            lock (waitingForModeratorLock)
            {
                if (callPeerManager.Moderator != Guid.Empty)
                {
                    return;
                }

                if (waitingForModeratorTcs == null)
                {
                    waitingForModeratorTcs = new TaskCompletionSource<bool>();
                }

                waitingForModeratorTask = waitingForModeratorTcs.Task;
            }

            await waitingForModeratorTask;

            // Clearing the source afterwards makes a later wait create a fresh one instead of
            // reusing one that is already completed.
            lock (waitingForModeratorLock)
            {
                waitingForModeratorTcs = null;
            }
        }

        /// <summary>
        /// Two paths. Returning from the background (flag set by NavigateBack) either leaves when
        /// the call has ended or restarts the camera, and skips all setup. A fresh entry hides both
        /// views, forces the loudspeaker off, blocks the camera until Active and subscribes the
        /// handlers.
        /// </summary>
        public override async Task Initialize(object parameter = null)
        {
            this.shouldCompensateArMargins = DeviceManager.IsIOS || DeviceManager.IsAndroid;

            if (this.isCallActiveInBackground)
            {
                this.isCallActiveInBackground = false;

                // The call ended while the screen was in the background, so there is nothing to
                // show.
                if (!this.callManager.IsCallActive)
                {
                    await NavigationService.GoBack();
                    return;
                }

                if (cameraWasActive && HasMainViewPermission)
                {
                    try
                    {
                        await this.conference.CameraMedia.StartCameraInput();
                    }
                    catch (Exception e)
                    {
                        this.Logger.Error("Failed to turn on camera on return to conference.", e);
                    }
                }

                cameraWasActive = false;
                return;
            }

            await base.Initialize(parameter);

            await conferenceLayout.SetIsMainViewVisible(false);
            await conferenceLayout.SetIsSubViewVisible(false);

            // ToggleLoudspeaker returns early on UWP or with a headset plugged in, so the
            // loudspeaker may stay on there.
            if (conference.AudioOutputMedia.IsLoudspeakerOn)
            {
                ToggleLoudspeaker();
            }

            RaiseCanAnnotatePropertyChanged();

            // Stays blocked until the Active branch of UpdateConferenceStatesBasedOnCallState
            // releases it.
            CameraBlocked = true;

            // Reset and Cleanup remove these subscriptions again. CallStateChanged is also removed
            // in the Ending branch.
            conference.RemotePeerConnected += ConferencePeerConnected;
            callPeerManager.ModeratorAssigned += ModeratorAssignedHandler;
            callManager.IsReconnecting += IsCallManagerReconnecting;
            callManager.CallStateChanged += CallStateChanged;
            conferenceLayout.LayoutUpdated += ConferenceLayoutUpdated;
            conferenceViewManager.ViewPermissionChanged += ViewPermissionChanged;
            this.callPeerManager.CallVersionChanged += CallVersionChanged;

            // The current state is applied now, in case the call reached it before these handlers
            // were subscribed. A call already Active passed Initializing unseen, so its data
            // subscription is made first.
            if (callManager.CallState == CallState.Active)
            {
                UpdateConferenceStatesBasedOnCallState(CallState.Initializing);
            }

            // Without the replay above, an already active call would get timer and media wiring
            // but no DataReceived subscription.
            UpdateConferenceStatesBasedOnCallState(callManager.CallState);

            IsArTrackingInitializing = false;
            firstArAnnotationPlaced = false;
            RaisePropertyChanged(nameof(IsArModeActiveLocally));
            RaisePropertyChanged(nameof(IsArModeActiveRemotely));
            RaisePropertyChanged(nameof(IsArModeActive));
        }

        /// <summary>
        /// The camera restart is queued; base.Resume runs right away without waiting for it.
        /// </summary>
        public override Task Resume(object parameter = null)
        {
            appForegroundBackgroundTaskQueue.Enqueue(async ct =>
            {
                if (cameraWasActive && this.conferenceViewManager.HasMainViewPermission)
                {
                    try
                    {
                        await this.conference.CameraMedia.StartCameraInput();
                    }
                    catch (Exception e)
                    {
                        this.Logger.Error("Resume", e);
                    }
                }
                cameraWasActive = false;
                RaisePropertyChanged(nameof(IsToggleArPossible));
            }, 30000, default(CancellationToken), "Resume");
            return base.Resume(parameter);
        }

        /// <summary>
        /// Marks cameraWasActive only when the camera actually stopped, so Resume restarts only a
        /// camera that was running.
        /// </summary>
        public override Task Suspend()
        {
            appForegroundBackgroundTaskQueue.Enqueue(async ct =>
            {
                if (!VideoStreamActive)
                {
                    return;
                }

                try
                {
                    await this.conference.CameraMedia.StopCameraInput();
                    cameraWasActive = true;
                }
                catch (Exception e)
                {
                    Logger.Error("Suspend", e);
                }
            }, 30000, default(CancellationToken), "Suspend");
            return base.Suspend();
        }

        /// <summary>
        /// The first back press leaves annotation mode; only a back press with annotations off
        /// navigates to the incident page.
        /// </summary>
        public override async Task BackButtonPressed()
        {
            if (Mode != AnnotationMode.Off)
            {
                ToggleAnnotationMode(AnnotationMode.Off);
                return;
            }

            await NavigationService.NavigateTo(NavigationTarget.IncidentPage, new IncidentPageParameter(Incident, false));
        }

        public override Task ShowSmartHelp()
        {
            return DialogService.ShowHelpOverlay(Mode);
        }

        /// <summary>
        /// The first back press during an active call keeps the call alive. It marks the background
        /// flag and stops the camera instead of navigating, and base.NavigateBack runs only when
        /// the call is inactive or already flagged.
        /// </summary>
        public override async Task NavigateBack()
        {
            DismissSnapshotNotification();

            if (!isCallActiveInBackground && callManager.IsCallActive)
            {
                isCallActiveInBackground = true;

                if (VideoStreamActive)
                {
                    try
                    {
                        // Lines are cleared and sent before the camera stops, since peers lose
                        // this video.
                        ClearAllLines(true);
                        await conference.CameraMedia.StopCameraInput();
                        cameraWasActive = true;
                    }
                    catch (Exception e)
                    {
                        this.Logger.Error("Failed to stop camera on navigate back", e);
                    }
                }
            }
            else
            {
                await base.NavigateBack();
            }
        }

        /// <summary>
        /// Also detaches DataReceived and AnnotationModeChanged, which Reset does not touch.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            callManager.IsReconnecting -= IsCallManagerReconnecting;
            callPeerManager.ModeratorAssigned -= ModeratorAssignedHandler;
            conference.DataReceived -= PointDataReceived;
            callManager.CallStateChanged -= CallStateChanged;
            conferenceLayout.AnnotationModeChanged -= AnnotationModeChanged;
            conferenceLayout.LayoutUpdated -= ConferenceLayoutUpdated;
            conferenceViewManager.ViewPermissionChanged -= ViewPermissionChanged;
            conference.RemotePeerConnected -= ConferencePeerConnected;
            callPeerManager.CallVersionChanged -= CallVersionChanged;
        }

        /// <summary>
        /// Clears the state of one call so the instance can serve the next one. The event detaches
        /// below match the subscriptions made in Initialize.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            ResetTimer();

            DismissSnapshotNotification();

            didSendCurrentProtocolVersion = false;

            // Reset video state
            ResetFrozenFrame(LocalFrameFrozen);
            // ResetFrozenFrame accepts null, so this is harmless when nothing was ever frozen.
            ResetFrozenFrame(RemoteFrameFrozen);

            isCallActiveInBackground = false;

            freezeCount = 0;
            annotationToggleCount = 0;
            lineAnnotationToggleCount = 0;
            pointerAnnotationToggleCount = 0;
            rearCameraSwitchCount = 0;
            frontCameraSwitchCount = 0;

            IsPeerDataViewVisible = false;
            conferenceLayout.VideoCropMode = VideoCropMode.AspectFit;

            IsArTrackingInitializing = false;
            LocalArTrackingState = ArTrackingState.Stopped;

            this.conference.RemotePeerConnected -= ConferencePeerConnected;
            this.callPeerManager.ModeratorAssigned -= ModeratorAssignedHandler;
            this.callPeerManager.CallVersionChanged -= CallVersionChanged;
            conferenceLayout.LayoutUpdated -= ConferenceLayoutUpdated;
            conferenceViewManager.ViewPermissionChanged -= ViewPermissionChanged;
            callManager.IsReconnecting -= IsCallManagerReconnecting;
            callManager.CallStateChanged -= CallStateChanged;
        }

        /// <summary>
        /// Also drops all AR anchors and the remote pointer colors. The AR trackables list is kept
        /// while AR runs, because ArTrackablesUpdated and AddReceivedArPointers replace it from the
        /// AR side.
        /// </summary>
        public override void ClearAllLines(bool send)
        {
            conference.ArMedia?.StopTrackingAllAnchors();
            remoteArPointerColors.Clear();

            if (!IsArModeActive)
            {
                arTrackables.Clear();
            }

            base.ClearAllLines(send);
        }

        /// <summary>
        /// Three cases. With local AR, the newest anchor is removed along with its color entry.
        /// With remote AR and send set, an UndoLine message goes to the AR owner, which handles it
        /// through this method with send false. Otherwise the base line undo runs.
        /// </summary>
        public override void UndoLine(bool send)
        {
            if (IsArModeActiveLocally)
            {
                var deletedAnchorId = conference.ArMedia.StopTrackingLastAnchor();
                remoteArPointerColors.Remove(deletedAnchorId);
            }
            else if (IsArModeActiveRemotely && send)
            {
                // Nothing is removed locally here; the AR owner's next trackables update replaces
                // the anchors.
                SendData(PointData.UndoLine());
            }
            else
            {
                base.UndoLine(send);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread, once per second.
        /// </summary>
        private void UpdateTimer(object state)
        {
            var elapsedTime = DateTime.UtcNow - callStartTime;
            ElapsedTimeInfo = FormatElapsedTime(elapsedTime);
        }

        private void ResetTimer()
        {
            callStartTime = DateTime.UtcNow;
            var elapsedTime = TimeSpan.FromTicks(0);
            ElapsedTimeInfo = FormatElapsedTime(elapsedTime);
        }

        /// <summary>
        /// Hours are shown only when present. Examples: 125 s gives "02:05", and 3725 s gives
        /// "1:02:05".
        /// </summary>
        private string FormatElapsedTime(TimeSpan elapsedTime)
        {
            return elapsedTime.ToString(elapsedTime.Hours > 0 ? @"h\:mm\:ss" : @"mm\:ss");
        }

        /// <summary>
        /// Incident is refreshed on every state change before the per-state handling runs.
        /// </summary>
        private void CallStateChanged(object sender, CallState callState)
        {
            this.Logger.Info($"Call state changed to {callState}");

            RaisePropertyChanged(nameof(Incident));
            UpdateConferenceStatesBasedOnCallState(callState);
        }

        /// <summary>
        /// Per-state wiring. Initializing subscribes incoming data; Active starts the timer, hooks
        /// up the media events and unblocks controls; Ending logs metrics, clears annotations and
        /// detaches everything this class attached during the call.
        /// </summary>
        private void UpdateConferenceStatesBasedOnCallState(CallState newState)
        {
            switch (newState)
            {
                case CallState.Initializing:
                    // Removing before adding keeps a single subscription when Initializing is
                    // applied twice, for example by the replay in Initialize followed by the real
                    // event.
                    conference.DataReceived -= PointDataReceived;
                    conference.DataReceived += PointDataReceived;
                    break;

                case CallState.Active:
                    // Restart timer
                    ResetTimer();

                    // First tick right away, then every 1000 ms.
                    timer = new Timer(UpdateTimer, null, 0, 1000);

                    conference.AudioOutputMedia.AudioRouteChanged += AudioRouteChanged;
                    conference.AudioInputMedia.AudioMutedChanged += AudioMuted;

                    conference.CameraMedia.VideoPlayingChanged += OnCameraPlayingChanged;

                    conferenceLayout.AnnotationModeChanged += AnnotationModeChanged;

                    this.Logger.Debug("Joining video call with room id '" + callManager.IncidentCallRoom + "'.");

                    HasMultipleCameras = conference.CameraMedia.CameraCount > 1;

                    // Set microphone and loudspeaker states
                    RaisePropertyChanged(nameof(IsMicrophoneActive));
                    RaisePropertyChanged(nameof(AudioOutputType));

                    // Releases the block set in Initialize, so camera controls work from here on.
                    CameraBlocked = false;

                    callManagerIsReconnecting = false;

                    RaisePropertyChanged(nameof(IsVideoCallInitialized));
                    RaisePropertyChanged(nameof(IsBusy));

                    MicrophoneToggleCommand.RaiseCanExecuteChanged();
                    LoudspeakerToggleCommand.RaiseCanExecuteChanged();

                    this.Logger.LogEvent(EventType.SuccessfulCall);

                    break;

                case CallState.Ending:

                    // Hangup and clean up video call
                    var elapsedTime = DateTime.UtcNow - callStartTime;

                    // Duration goes in minutes. Example: 150000 ms gives 2.5.
                    this.Logger.LogEvent(EventType.CallDuration, MetricsType.CallDuration, TrackingHelper.GetTimeIntervalForMetrics(elapsedTime.TotalMilliseconds / 60000, 5, 60, "m"));
                    this.Logger.LogEvent(isVideoUsed ? EventType.VideoCall : EventType.AudioOnlyCall);

                    this.Logger.LogEvent(EventType.VideoFreezed, MetricsType.FreezeCount, this.freezeCount);
                    this.Logger.LogEvent(EventType.SwitchToFrontCamera, MetricsType.FrontCameraSwitchCount, this.frontCameraSwitchCount);
                    this.Logger.LogEvent(EventType.SwitchToRearCamera, MetricsType.RearCameraSwitchCount, this.rearCameraSwitchCount);
                    this.Logger.LogEvent(EventType.AnnotationsOn, MetricsType.AnnotationsOnCount, this.annotationToggleCount);
                    this.Logger.LogEvent(EventType.AnnotationsOn, MetricsType.PointerAnnotationsOnCount, this.pointerAnnotationToggleCount);
                    this.Logger.LogEvent(EventType.AnnotationsOn, MetricsType.LineAnnotationsOnCount, this.lineAnnotationToggleCount);

                    // Local-only clear; every peer is ending the call too.
                    ClearAllLines(false);
                    Mode = AnnotationMode.Off;

                    conference.StopTrackingConferenceData();

                    if (conference.AudioOutputMedia != null)
                    {
                        conference.AudioOutputMedia.AudioRouteChanged -= AudioRouteChanged;
                    }

                    if (conference.AudioInputMedia != null)
                    {
                        conference.AudioInputMedia.AudioMutedChanged -= AudioMuted;
                    }

                    if (conference.CameraMedia != null)
                    {
                        conference.CameraMedia.VideoPlayingChanged -= OnCameraPlayingChanged;
                    }

                    if (conference.ArMedia != null)
                    {
                        conference.ArMedia.ArTrackablesUpdated -= ArTrackablesUpdated;
                        conference.ArMedia.ArTrackingStateChanged -= ArTrackingStateChanged;
                    }

                    conference.DataReceived -= PointDataReceived;
                    // CallStateChanged is detached here, so no later state reaches this class
                    // until Initialize subscribes again.
                    callManager.CallStateChanged -= CallStateChanged;
                    conferenceLayout.AnnotationModeChanged -= AnnotationModeChanged;
                    callManager.IsReconnecting -= IsCallManagerReconnecting;
                    isCallActiveInBackground = false;

                    didSendCurrentProtocolVersion = false;
                    // Cancelling fails any pending EnsureModeratorIsSet wait, which
                    // UpdateFromCallState treats as a cancellation.
                    lock (waitingForModeratorLock)
                    {
                        waitingForModeratorTcs?.TrySetCanceled();
                        waitingForModeratorTcs = null;
                    }

                    timer?.Dispose();
                    timer = null;

                    DismissSnapshotNotification();
                    DismissCompatibilityNotification();

                    break;
            }
        }

        /// <summary>
        /// The color always comes from CurrentAnnotationColor, the first peer's color.
        /// </summary>
        public override bool CanChooseColor => false;

        /// <summary>
        /// Pairs the main view's uncut on-screen rectangle with the stream resolution. Every
        /// conversion between image and screen coordinates is based on it.
        /// </summary>
        public VideoSize MainVideoSize => new VideoSize(conferenceLayout.MainViewSizeUncut, conferenceLayout.MainViewStreamResolution);

        /// <summary>
        /// Choosing the active mode again drops to NoneSelected, not Off, and choosing the current
        /// mode is a no-op. Line mode is refused while AR runs. Counting example: Off to Pointer
        /// adds only to annotationToggleCount, Line to Pointer adds to
        /// pointerAnnotationToggleCount, and every switch into Line adds to
        /// lineAnnotationToggleCount.
        /// </summary>
        protected override async void ToggleAnnotationMode(AnnotationMode annotationMode)
        {
            // Example: with Mode Pointer, passing Pointer becomes NoneSelected.
            if (Mode != AnnotationMode.Off && Mode == annotationMode)
            {
                annotationMode = AnnotationMode.NoneSelected;
            }

            if (Mode == annotationMode)
            {
                return;
            }

            if (IsArModeActive && annotationMode == AnnotationMode.Line)
            {
                await DialogService.ShowSingleButtonDialog(AppResources.DrawingNotSupportedInArError, AppResources.NotSupportedTitle);
                return;
            }

            this.Logger.Debug($"Annotation mode changing to {annotationMode}");

            bool wasModeOff = Mode == AnnotationMode.Off;

            if (wasModeOff)
            {
                annotationToggleCount++;
            }

            Mode = annotationMode;
            RaisePropertyChanged(nameof(IsArButtonVisible));
            RaisePropertyChanged(nameof(IsToggleArPossible));

            switch (Mode)
            {
                case AnnotationMode.Line:
                    SetColor(CurrentAnnotationColor);
                    RaisePropertyChanged(nameof(CurrentAnnotationColor));
                    lineAnnotationToggleCount++;
                    break;

                case AnnotationMode.Pointer:
                    SetColor(CurrentAnnotationColor);
                    RaisePropertyChanged(nameof(CurrentAnnotationColor));

                    if (wasModeOff)
                    {
                        // avoid double counting since this isn't toggling on and off
                        break;
                    }

                    pointerAnnotationToggleCount++;
                    break;

                case AnnotationMode.NoneSelected:
                    break;

                // Off lands here. Leaving annotation mode also releases a local frozen frame,
                // sending Unfreeze to peers.
                default:
                    // Annotations are off, unfreeze video in case it was frozen
                    await TryUnfreezeLocalVideo();
                    break;
            }

            // The protocol version goes out on the first mode change of a call; later calls here
            // do nothing.
            OnUICanvasChanged();
            SendProtocolVersionCheck();
        }

        protected override SKPoint ConvertToImageCoordinates(float x, float y)
        {
            return AnnotationHelper.ToImageCoordinates(MainVideoSize, x, y, MirrorAnnotations);
        }

        protected SKPoint ConvertFromImageCoordinates(float x, float y)
        {
            return AnnotationHelper.FromImageCoordinates(MainVideoSize, x, y, MirrorAnnotations);
        }

        /// <summary>
        /// All outgoing point data goes through the conference data channel; the receiver id is
        /// passed on unchanged.
        /// </summary>
        protected override void SendData(PointData point, Guid? receiverUserId = null)
        {
            conference.SendData(point, receiverUserId);
        }

        /// <summary>
        /// Besides the base notification, this refreshes the line command, every freeze property
        /// and the sub-menu command, since they all depend on the same layout and frozen state.
        /// </summary>
        protected override void RaiseCanAnnotatePropertyChanged()
        {
            base.RaiseCanAnnotatePropertyChanged();
            ToggleAnnotationModeToLineCommand.RaiseCanExecuteChanged();
            RaiseFreezePropertyChanged();
            SubMenuSelected.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A visible main view with an owner whose AR state is Tracking or Stopped allows
        /// annotation. Initializing or ReInitializing block it. Any frozen frame allows annotation
        /// regardless of that.
        /// </summary>
        public override bool CanAnnotate => (conferenceLayout.IsMainViewVisible && MainViewPeer != null && (MainViewPeer.ArTrackingState == ArTrackingState.Tracking || MainViewPeer.ArTrackingState == ArTrackingState.Stopped)) || IsLocalStreamFrozen || IsRemoteStreamFrozen;

        /// <summary>
        /// Replacing the frame disposes the old bitmap and resizes the layout to the new frame, or
        /// to the screen-share stream size while sharing. Only after the layout update completes
        /// are the dependent properties raised and the background redrawn, so bindings see the new
        /// size.
        /// </summary>
        public SKBitmap LocalFrameFrozen
        {
            get => localFrameFrozen;
            private set
            {
                localFrameFrozen?.Dispose();
                localFrameFrozen = value;

                this.Logger.Debug("Updating MainViewStreamResolution because of frozen local image");

                Task updateLayoutTask;
                if (conference.ScreenSharingActive)
                {
                    var screenShareSize = conference.GetScreenShareStreamSize();
                    updateLayoutTask = conferenceLayout.UpdateLayout(new Size(screenShareSize.Width, screenShareSize.Height));
                }
                else
                {
                    updateLayoutTask = conferenceLayout.UpdateLayout(new Size(localFrameFrozen.Width, localFrameFrozen.Height));
                }

                updateLayoutTask.ContinueWith(_ =>
                    {
                        RaiseCanAnnotatePropertyChanged();
                        OnBackgroundCanvasChanged();
                    });
            }
        }

        /// <summary>
        /// Same as LocalFrameFrozen but always sized to the received bitmap. Its Width and Height
        /// are read right away, so this setter needs a non-null value.
        /// </summary>
        public SKBitmap RemoteFrameFrozen
        {
            get => remoteFrameFrozen;
            private set
            {
                remoteFrameFrozen?.Dispose();
                remoteFrameFrozen = value;

                this.Logger.Debug($"Updating MainViewStreamResolution because of frozen remote image to {remoteFrameFrozen.Width}x{remoteFrameFrozen.Height}");
                conferenceLayout.UpdateLayout(new Size(remoteFrameFrozen.Width, remoteFrameFrozen.Height)).ContinueWith(_ =>
                    {
                        RaiseCanAnnotatePropertyChanged();
                        OnBackgroundCanvasChanged();
                    });
            }
        }

        /// <summary>
        /// ResetFrozenFrame empties the bitmap rather than nulling it, and an emptied bitmap draws
        /// nothing, so it reads as not frozen here.
        /// </summary>
        public bool IsLocalStreamFrozen => LocalFrameFrozen != null && !LocalFrameFrozen.DrawsNothing;

        public bool IsRemoteStreamFrozen => RemoteFrameFrozen != null && !RemoteFrameFrozen.DrawsNothing;

        /// <summary>
        /// Clearing FreezeBlocked here ends a pending remote freeze or unfreeze block as soon as
        /// any frozen state changes.
        /// </summary>
        private void RaiseFreezePropertyChanged()
        {
            RaisePropertyChanged(nameof(IsRemoteStreamFrozen));
            RaisePropertyChanged(nameof(IsLocalStreamFrozen));
            RaisePropertyChanged(nameof(IsUnfreezeEnabled));
            RaisePropertyChanged(nameof(IsFreezeEnabled));
            RaisePropertyChanged(nameof(IsFreezeButtonEnabled));

            FreezeBlocked = false;
            FreezeCommand.RaiseCanExecuteChanged();
            CameraToggleCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Allowed only with annotations off and something to show. The returned task completes on
        /// the next LayoutUpdated, which the crop-mode change is expected to raise.
        /// </summary>
        private Task ToggleVideoCropMode()
        {
            if (Mode != AnnotationMode.Off || !CanAnnotate)
            {
                this.Logger.Verbose("Will not toggle video crop mode if annotation not possible (i.e. no video or frozen image available) or in edit mode.");
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource<bool>();

            // The local handler removes itself on first use, so it answers exactly one layout
            // update.
            void Handler(object sender, ConferenceLayoutUpdatedEventArgs args)
            {
                // Immediately unsubscribe from event
                conferenceLayout.LayoutUpdated -= Handler;
                tcs.TrySetResult(true);

                OnBackgroundCanvasChanged();
            }

            conferenceLayout.LayoutUpdated += Handler;

            var videoCropMode = conferenceLayout.VideoCropMode;
            switch (videoCropMode)
            {
                case VideoCropMode.AspectFill:
                    conferenceLayout.VideoCropMode = VideoCropMode.AspectFit;
                    break;

                case VideoCropMode.AspectFit:
                    conferenceLayout.VideoCropMode = VideoCropMode.AspectFill;
                    break;
            }

            // Wait until the LayoutUpdated event is fired (Handler is called)
            return tcs.Task;
        }

        /// <summary>
        /// Captures the local frame on the thread pool and wraps its pixel buffer without copying,
        /// as the new LocalFrameFrozen. It then JPEG-encodes that bitmap and returns it as an Image
        /// message for peers.
        /// </summary>
        private Task<PointData> FreezeLocalFrame()
        {
            return Task.Run(async () =>
            {
                var frame = await conference.LocalStreamMedia.CaptureFrame();
                var info = new SKImageInfo(frame.Size.Width, frame.Size.Height, SKColorType.Bgra8888);
                var imageBitmap = new SKBitmap();
                // Pinned so the garbage collector cannot move the array while Skia holds its
                // address. The release delegate frees the handle when Skia releases the pixels,
                // for example on Reset or Dispose.
                var handle = GCHandle.Alloc(frame.Data, GCHandleType.Pinned);

                imageBitmap.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes,
                                    (address, context) => handle.Free(), null);

                LocalFrameFrozen = imageBitmap;

                using (var image = SKImage.FromBitmap(imageBitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, FrozenFrameImageCompressionQuality))
                {
                    return PointData.Image(data.ToArray());
                }
            });
        }

        // Wrapper async void method in case called from event handler.
        private async void DecodeReceivedFrozenImage(byte[] imageData)
        {
            await DecodeReceivedFrozenImageImpl(imageData);
        }

        /// <summary>
        /// Returns false when nothing is frozen locally, so FreezeCommand can try the next action.
        /// Otherwise it restarts the camera (unless told not to), clears lines everywhere, tells
        /// peers to unfreeze and resets the frame.
        /// </summary>
        private async Task<bool> TryUnfreezeLocalVideo(bool restartCamera = true)
        {
            if (!IsLocalStreamFrozen || conference == null)
            {
                return false;
            }

            if (conference.CameraMedia != null && restartCamera)
            {
                await conference.CameraMedia.StartCameraInput();
            }

            // Lines drawn on the frozen image would not match the live video, so they are removed
            // on every peer.
            ClearAllLines(true);
            SendData(PointData.Unfreeze());

            ResetFrozenFrame(LocalFrameFrozen);
            return true;
        }

        /// <summary>
        /// Needs main view permission and a playing camera. Any failure is logged and yields false,
        /// so FreezeCommand then goes on to its moderator branch.
        /// </summary>
        private async Task<bool> TryFreezeLocalVideo()
        {
            if (conference == null || IsLocalStreamFrozen || !HasMainViewPermission || !VideoStreamActive)
            {
                return false;
            }

            try
            {
                // The frame is captured before the camera stops, since the live stream is its
                // source.
                var frozenImage = await FreezeLocalFrame();
                await conference.CameraMedia.StopCameraInput();

                ClearAllLines(true);
                SendData(frozenImage);

                RaiseCanAnnotatePropertyChanged();

                // A freshly frozen image opens annotation in NoneSelected mode.
                if (Mode == AnnotationMode.Off)
                {
                    ToggleAnnotationMode(AnnotationMode.NoneSelected);
                }

                freezeCount++;
                return true;
            }
            catch (Exception e)
            {
                this.Logger.Error("Failed to freeze/send local frame.", e);
                return false;
            }
        }

        /// <summary>
        /// Empties the bitmap, which also frees a pinned local buffer, and asks the view manager to
        /// restore the live stream resolution before refreshing the UI.
        /// </summary>
        private void ResetFrozenFrame(SKBitmap frame)
        {
            frame?.Reset();
            conferenceViewManager.UpdateStreamResolution();
            RaiseCanAnnotatePropertyChanged();
            OnBackgroundCanvasChanged();
        }

        /// <summary>
        /// Uses a copy of the frozen frame or, when none exists, a live capture of the main view.
        /// It draws the current lines and AR anchors onto it, saves it as PNG in the temp folder
        /// and offers to send it. The method stays pending until that notification is dismissed or
        /// tapped.
        /// </summary>
        private async Task TakeSnapshotAsync()
        {
            string snapshotFilename;
            try
            {
                var snapshot = IsLocalStreamFrozen
                    ? LocalFrameFrozen.Copy()
                    : IsRemoteStreamFrozen
                        ? RemoteFrameFrozen.Copy()
                        : null;

                // The name contains the incident id and the local time to the second.
                snapshotFilename = $"snapshot_{Incident.Id}_{DateTime.Now:yyyyMMddHHmmss}.png";
                var filePath = Path.Combine(SimpleIoc.Default.GetInstance<IFileAccess>().TempFolder, snapshotFilename);

                await Task.Run(async () =>
                    {
                        var inverseScaleFactor = 1f;
                        if (snapshot == null)
                        {
                            if (conferenceViewManager.MainViewStreamMedia == null)
                            {
                                throw new Exception("No main view stream media set");
                            }

                            var mainViewMedia = conferenceViewManager.MainViewStreamMedia;
                            // Live captures come at the media's scaling, so AR anchor positions
                            // are multiplied by its inverse. Example: a ScalingFactor of 2 gives
                            // 0.5. Frozen frames keep 1.
                            inverseScaleFactor = (float)(1 / mainViewMedia.ScalingFactor);

                            var frame = await mainViewMedia.CaptureFrame();
                            using (var data = SKData.CreateCopy(frame.Data))
                            using (var imageBitmap = new SKBitmap(new SKImageInfo(frame.Size.Width, frame.Size.Height, SKColorType.Bgra8888)))
                            {
                                // Copy frame data to snapshot
                                imageBitmap.SetPixels(data.Data);
                                // Copied so the snapshot outlives the disposal of imageBitmap and
                                // the pixel data at the end of the using block.
                                snapshot = imageBitmap.Copy();
                            }
                        }

                        // Works on a ToArray copy, because event handlers may replace ArTrackables
                        // while this runs on the thread pool.
                        var arTrackablesScaledDown = ArTrackables.ToArray().Select(anchor =>
                        {
                            var transformedCoordinates = ConvertToImageCoordinates(anchor.Item1.X.ToDIP(), anchor.Item1.Y.ToDIP());
                            transformedCoordinates.X = transformedCoordinates.X * inverseScaleFactor;
                            transformedCoordinates.Y = transformedCoordinates.Y * inverseScaleFactor;
                            return Tuple.Create(new ArAnchor(transformedCoordinates.X, transformedCoordinates.Y, anchor.Item1.Id, anchor.Item1.Scale), anchor.Item2);
                        }).ToArray();
                        var completedPathsCopyWithColor = AnnotationPaths.Select(path =>
                            Tuple.Create(new SKPath(path.Item1), path.Item2.Color)).ToArray();

                        AnnotationHelper.ConvertPathsToImageCoordinates(completedPathsCopyWithColor, MainVideoSize, MirrorAnnotations);

                        using (var surface = new SKCanvas(snapshot))
                        using (var paint = UpdatePaintForSnapshot(PaintFromColor(SKColor.Empty), MainVideoSize))
                        {
                            foreach (var path in completedPathsCopyWithColor)
                            {
                                paint.Color = path.Item2;
                                surface.DrawPath(path.Item1, paint);
                            }

                            // Pointer radius of 20 DIP converted to image pixels.
                            var radius = AnnotationHelper.ToImageDistance(MainVideoSize, 20f);

                            AnnotationHelper.DrawArAnnotations(surface, arTrackablesScaledDown, radius, paint);

                            surface.Flush();
                        }

                        // The snapshot bitmap is disposed here, after its PNG is written.
                        using (snapshot)
                        using (var image = SKImage.FromBitmap(snapshot))
                        using (var data = image.Encode(SKEncodedImageFormat.Png, 90))
                        using (var outputStream = File.OpenWrite(filePath))
                        {
                            data.SaveTo(outputStream);
                        }
                    }
                );

                sendSnapshotTaskCompletionSource = new TaskCompletionSource<bool>();
                // Tapping sends the file to the incident and dismisses the notification. The
                // dismissal callback completes the source that the await below waits on.
                sendSnapshotNotifcation = new LocalAppNotification(LocalAppNotificationType.System, "", AppResources.SendScreenshotIncidentConfirmation, () =>
                {
                    MessengerInstance.Send(new SendFileMessage(filePath, Incident.Id));
                    DismissSnapshotNotification(tapped: true);
                    return Task.CompletedTask;
                }, () => Task.FromResult(sendSnapshotTaskCompletionSource.TrySetResult(true)), 3000, manuallyDismissable: true, filePathToDelele: filePath,
                        timestampForAutomationId: true);
                ShowViewNotification(sendSnapshotNotifcation);
                await sendSnapshotTaskCompletionSource.Task;
            }
            catch (Exception e)
            {
                
                this.Logger.Error("Failed to capture snapshot.", e);
                await DialogService.ShowError(AppResources.ErrorCaptureScreenshot);
            }
        }

        /// <summary>
        /// Any version other than 1 shows an incompatibility error and turns annotations off. This
        /// client then answers with its own version, at most once per call.
        /// </summary>
        private void CheckProtocolVersion(PointData pointData)
        {
            if (pointData.ProtocolVersion < 1 || pointData.ProtocolVersion > 1)
            {
                DialogService.ShowError(AppResources.AnnotationsProtocolIncompatible);
                AnnotationPossible = false;
            }

            SendProtocolVersionCheck();
        }

        private void SendProtocolVersionCheck()
        {
            try
            {
                if (!didSendCurrentProtocolVersion)
                {
                    conference.SendData(PointData.ProtocolVersionMessage());
                    didSendCurrentProtocolVersion = true;
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("", e);
            }
        }

        /// <summary>
        /// On UWP with several inputs, a tap picks an input device instead of muting. The logged
        /// event reflects the mute state after the action.
        /// </summary>
        private async Task ToggleMicrophone()
        {
            var inputs = await conference.AudioInputMedia.GetAvailableInputs();
            if (DeviceManager.IsUWP && inputs.Length > 1)
            {
                // On UWP, pop up the selection dialog if > 1 audio input device exists
                await conference.AudioInputMedia.ChangeAudioInput();
            }
            else
            {
                // For mobile, skip the dialog since things get too crowded on the conference screen
                conference.AudioInputMedia.ToggleMuteAudioInput();
            }

            RaisePropertyChanged(nameof(IsMicrophoneActive));

            this.Logger.LogEvent(conference.AudioInputMedia.IsMuted ? EventType.MicrophoneMuted : EventType.MicrophoneUnmuted);
        }

        /// <summary>
        /// UWP and headsets keep their route. Otherwise the loudspeaker state is flipped and the
        /// route notification is raised directly with a synthesized device name.
        /// </summary>
        private void ToggleLoudspeaker()
        {
            if (DeviceManager.IsUWP || conference.AudioOutputMedia.IsHeadsetPluggedIn)
            {
                return;
            }

            conference.AudioOutputMedia.IsLoudspeakerOn = !conference.AudioOutputMedia.IsLoudspeakerOn;

            AudioRouteChanged(this, new MediaDevice(string.Empty, conference.AudioOutputMedia.IsLoudspeakerOn ? AppResources.AudioOutputLoudspeaker : AppResources.AudioOutputSpeaker));

            this.Logger.LogEvent(conference.AudioOutputMedia.IsLoudspeakerOn ? EventType.LoudspeakerOn : EventType.LoudspeakerOff);
        }

        private void AudioRouteChanged(object sender, MediaDevice device)
        {
            RaisePropertyChanged(nameof(AudioOutputType));

#pragma warning disable CS4014
            NotificationManager.DismissNotification(audioOutputChangedNotification, true);

            audioOutputChangedNotification.Message = string.Format(AppResources.NotificationAudioOutputDeviceChanged, device.Name);
            NotificationManager.HandleNotification(audioOutputChangedNotification);
#pragma warning restore CS4014
        }

        private void AudioMuted(object sender, bool e)
        {
            RaisePropertyChanged(nameof(IsMicrophoneActive));
        }

        /// <summary>
        /// Compares the backing field, which already holds the new value, with the camera's current
        /// config, and returns early when they are equal.
        /// </summary>
        private async Task UpdateVideoConfig(VideoConfig value)
        {
            if (this.selectedVideoConfig.Equals(this.conference.CameraMedia.CurrentVideoConfig))
            {
                return;
            }

            try
            {
                await this.conference.CameraMedia.UpdateConfiguration(value);
            }
            catch (Exception e)
            {
                this.Logger.Error($"Failed to update video config to {value}", e);
            }
        }

        /// <summary>
        /// Routes notifications while the conference is shown. Moderator and permission changes
        /// refresh annotation state first, and the listed local and remote types go to the base
        /// list. A remote PointData notification makes the moderator send call state to its sender,
        /// and freeze requests are handled without awaiting. Other types are dropped here.
        /// </summary>
        internal override async Task OnNotificationReceived(Notification notification)
        {
            switch (notification)
            {
                case LocalAppNotification localAppNotification when localAppNotification.Type == LocalAppNotificationType.ModeratorAssigned:
                case RemoteNotification remoteNotification when remoteNotification.Type == NotificationType.CallViewPermission:
                    RaiseCanAnnotatePropertyChanged();
                    await base.OnNotificationReceived(notification);
                    break;

                case LocalAppNotification localAppNotification when localAppNotification.Type == LocalAppNotificationType.System ||
                                                                localAppNotification.Type == LocalAppNotificationType.VideoPermissionRequest ||
                                                                localAppNotification.Type == LocalAppNotificationType.WaitForVideoPermission ||
                                                                localAppNotification.Type == LocalAppNotificationType.CallVersionCompatibility ||
                                                                localAppNotification.Type == LocalAppNotificationType.FreezeImageRequest ||
                                                                localAppNotification.Type == LocalAppNotificationType.UnfreezeImageRequest:
                case RemoteNotification remoteNotification when remoteNotification.Type == NotificationType.AssignCallViewPermission:
                    // Add those notifications to the "global" notification list only if call is active
                    await base.OnNotificationReceived(notification);
                    break;

                case RemoteNotification remoteNotification when remoteNotification.Type == NotificationType.PointData:
                    SendCallStateIfModerator(remoteNotification.UserId);
                    break;

                case RemoteNotification e
                when e.Type == NotificationType.FreezeImageRequest || e.Type == NotificationType.UnfreezeImageRequest:
                    HandleFreezeImageNotification(e);
                    break;
            }
        }

        /// <summary>
        /// Handler for case when point data is received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The DataChannelArgs.</param>
        private void PointDataReceived(object sender, DataChannelArgs args)
        {
            // Messages without a sender id are dropped, since several cases below and
            // UpdateFromCallState need the id.
            var pointData = args.PointData;

            if (pointData == null || args.UserId == null || args.UserId == Guid.Empty)
            {
                return;
            }

            switch (pointData.Type)
            {
                case PointDataType.NewLine:

                    var newLinePoint = AnnotationHelper.FromImageCoordinates(MainVideoSize, pointData.PointX, pointData.PointY, MirrorAnnotations);
                    // Remote line ids are stored as long.MaxValue minus the sent id (id 3 becomes
                    // 9223372036854775804). Point, EndLine and CancelLine apply the same mapping,
                    // so they reach the same entry.
                    StartNewLine(long.MaxValue - pointData.LineId, newLinePoint.X, newLinePoint.Y,
                        pointData.GetColor(), null, false);
                    break;

                case PointDataType.Point:

                    var transformed = AnnotationHelper.FromImageCoordinates(MainVideoSize, pointData.PointX, pointData.PointY, MirrorAnnotations);
                    AddPointToLine(long.MaxValue - pointData.LineId, transformed.X, transformed.Y, send: false);
                    break;

                case PointDataType.EndLine:

                    EndLine(long.MaxValue - pointData.LineId, send: false);
                    break;

                case PointDataType.UndoLine:

                    // With send false, the AR owner removes its newest anchor and any other client
                    // undoes its last line.
                    UndoLine(send: false);
                    break;

                case PointDataType.CancelLine:

                    CancelLine(long.MaxValue - pointData.LineId, send: false);
                    break;

                case PointDataType.ProtocolVersion:

                    CheckProtocolVersion(pointData);
                    break;

                case PointDataType.ClearAllLines:

                    ClearAllLines(send: false);
                    break;

                // Decoding runs without being awaited; a later message may be handled before the
                // image is shown.
                case PointDataType.Image:

                    DecodeReceivedFrozenImage(pointData.ImageData);
                    break;

                case PointDataType.Unfreeze:

                    // The peer released its frozen frame, so the local copy is emptied and
                    // annotation mode is turned off.
                    ResetFrozenFrame(RemoteFrameFrozen);
                    ToggleAnnotationMode(AnnotationMode.Off);
                    break;

                case PointDataType.Pointer:

                    var transformedPointer =
                        AnnotationHelper.FromImageCoordinates(MainVideoSize, pointData.PointX, pointData.PointY, MirrorAnnotations);
                    AddPointer(transformedPointer.X, transformedPointer.Y, pointData.GetColor(), false);
                    break;

                case PointDataType.ArPointers:
                    AddReceivedArPointers(pointData.ArAnchors);
                    break;

                // Only a client running AR places anchors for remote touches; the others ignore
                // this message.
                case PointDataType.RemoteArPointer:
                    if (!IsArModeActiveLocally)
                    {
                        break;
                    }

                    var transformedCoordinates =
                        AnnotationHelper.FromImageCoordinates(MainVideoSize, pointData.PointX, pointData.PointY, MirrorAnnotations);
                    AddArPointer(transformedCoordinates.X, transformedCoordinates.Y, pointData.GetColor(), DateTime.UtcNow);
                    break;

                case PointDataType.ArStateChanged:
                    UpdateArState(args.UserId.Value, pointData.ArTrackingState);
                    break;

                // A full state snapshot from the moderator, sent to a newly connected or asking
                // peer.
                case PointDataType.CallViewState:
                    UpdateFromCallState(args.UserId.Value, pointData.CompletedPaths, pointData.ImageData, pointData.MainViewUserId, pointData.SubViewUserId, pointData.StreamResolution, pointData.ArTrackingState);
                    break;
            }
        }

        /// <summary>
        /// Applies a moderator snapshot. It waits until the moderator is known, ignores other
        /// senders, then sets the view owners, AR state and frozen image before replacing every
        /// line. A cancelled wait (call ended) is ignored silently.
        /// </summary>
        private async void UpdateFromCallState(Guid senderId, ICollection<Tuple<SKPath, SKColor>> completedPaths,
            byte[] imageData, Guid mainViewUserId, Guid subViewUserId, Size streamResolution, ArTrackingState arTrackingState)
        {
            try
            {
                // Only accept call state from moderator
                await EnsureModeratorIsSet();

                this.Logger.Info("Try Updating from Call State");

                // The check comes after the wait, so the comparison uses the assigned moderator
                // and not an empty id.
                if (callPeerManager.Moderator != senderId)
                {
                    this.Logger.Info("Ignoring UpdateFromCallState: Not sent from moderator");
                    return;
                }

                await conferenceViewManager.UpdateViewPermission(mainViewUserId, true);
                await conferenceViewManager.UpdateViewPermission(subViewUserId, false);
                UpdateArState(mainViewUserId, arTrackingState);

                if (imageData != null)
                {
                    await DecodeReceivedFrozenImageImpl(imageData);
                }

                // DIP conversion depends on SkiaSharpExtensions being initialized, so that is
                // awaited before any paths are converted.
                await SkiaSharpExtensions.Initialization;
                this.Logger.Verbose($"DIP Initialization done: {SkiaSharpExtensions.DipFactor}");

                var paths = completedPaths.ToList();
                this.Logger.Verbose($"Preparing to process {paths.Count} paths");

                var newCompletedLines = new List<Tuple<SKPath, SKColor>>();
                foreach (var path in paths)
                {
                    // Both path and color are copied, so the local lines share nothing with the
                    // deserialized data.
                    newCompletedLines.Add(
                        Tuple.Create(new SKPath(path.Item1),
                            new SKColor(path.Item2.Red, path.Item2.Green, path.Item2.Blue, path.Item2.Alpha)));
                }

                // The sender's stream resolution is used, not the local one, because the paths
                // were produced in the sender's image space.
                AnnotationHelper.ConvertPathsFromImageCoordinates(newCompletedLines.Select(x => x.Item1), new VideoSize(MainVideoSize.Position, streamResolution), MirrorAnnotations);

                ReplaceAllLines(newCompletedLines);
            }
            catch (TaskCanceledException)
            {
                // App's in background, never mind
            }
            catch (Exception e)
            {
                this.Logger.Error("Unknown error during UpdateFromCallState", e);
            }
        }

        /// <summary>
        /// Handles the layout's AnnotationModeChanged event. Annotation is forced off unless it is
        /// in NoneSelected, an unfreeze is possible, local AR is initializing or an AR toggle is in
        /// progress.
        /// </summary>
        private void AnnotationModeChanged(object sender, EventArgs e)
        {
            if (Mode != AnnotationMode.NoneSelected && !IsUnfreezeEnabled && LocalArTrackingState != ArTrackingState.Initializing && !TriggeredArToggle)
            {
                ToggleAnnotationMode(AnnotationMode.Off);
            }

            RaiseCanAnnotatePropertyChanged();
        }

        /// <summary>
        /// Only real changes raise IsBusy.
        /// </summary>
        private void IsCallManagerReconnecting(object sender, bool b)
        {
            if (callManagerIsReconnecting == b)
            {
                return;
            }

            callManagerIsReconnecting = b;
            RaisePropertyChanged(nameof(IsBusy));
        }

        /// <summary>
        /// Raising the version to the current one or higher announces that features are enabled.
        /// Dropping from current or higher to below current names the peers now on the lower
        /// version.
        /// </summary>
        private void CallVersionChanged(object sender, CallVersionChangedEventArgs e)
        {
            if (e.PreviousVersion < e.CurrentVersion && e.CurrentVersion >= CallProtocolVersion.Current)
            {
                ShowCompatibilityNotification(AppResources.CallCompatibleVersionFeaturesEnabled);
            }
            else if (e.CurrentVersion < CallProtocolVersion.Current && e.PreviousVersion >= CallProtocolVersion.Current)
            {
                var strColl = CallPeers
                    .Where(p => p.CallVersion == e.CurrentVersion)
                    .Select(p => p.Profile.Name);

                var names = strColl.Aggregate((x, y) => x + ", " + y);
                ShowCompatibilityNotification(AppResources.CallIncompatibleVersionFeaturesDisabled + $" ({names})");
            }
        }

        /// <summary>
        /// Any shown compatibility notification is dismissed first, so at most one is displayed.
        /// </summary>
        private void ShowCompatibilityNotification(string message, int duration = 0)
        {
            DismissCompatibilityNotification();
            var notification = new LocalAppNotification(LocalAppNotificationType.CallVersionCompatibility, "", message, default(Func<Task>), default(Func<Task>), duration);
#pragma warning disable 4014
            NotificationManager.HandleNotification(notification);
#pragma warning restore 4014
        }

        /// <summary>
        /// Does nothing when no snapshot notification is pending. Completing the source releases
        /// the pending TakeSnapshotAsync.
        /// </summary>
        private void DismissSnapshotNotification(bool tapped = false)
        {
            if (sendSnapshotTaskCompletionSource == null || sendSnapshotTaskCompletionSource.Task.IsCompleted)
            {
                return;
            }

            DismissViewNotification(sendSnapshotNotifcation, tapped);
            sendSnapshotTaskCompletionSource.TrySetResult(true);
        }

        /// <summary>
        /// Looks among the notifications currently on display and dismisses the first compatibility
        /// one.
        /// </summary>
        private void DismissCompatibilityNotification()
        {
            var compatibilityNotification = NotificationManager.CurrentDisplayedNotifications.FirstOrDefault(n =>
                (n as LocalAppNotification)?.Type == LocalAppNotificationType.CallVersionCompatibility);
            if (compatibilityNotification != null)
            {
                NotificationManager.DismissNotification(compatibilityNotification, true);
            }
        }

        /// <summary>
        /// With AR active on either side, a pointer becomes an AR pointer instead of a plain dot.
        /// </summary>
        public override void AddPointer(double x, double y, SKColor? color, bool send = true)
        {
            if (!IsArModeActive)
            {
                // draw the usual dot while AR mode is inactive
                base.AddPointer(x, y, color, send);
                return;
            }

            // draw an AR pointer on the collection view if AR mode is active
            AddArPointer(x, y, color, DateTime.UtcNow);
        }

        /// <summary>
        /// Turns anchors from screen pixels to DIP and then to image coordinates before sending,
        /// which is the inverse of AddReceivedArPointers.
        /// </summary>
        private void SendArPointers(IEnumerable<Tuple<ArAnchor, SKColor>> arAnchors)
        {
            var transformedAnchors = new List<Tuple<ArAnchor, SKColor>>();
            foreach (var (item, colorValue) in arAnchors)
            {
                var transformedCoordinates = ConvertToImageCoordinates((float)item.X.ToDIP(), (float)item.Y.ToDIP());
                var transformedAnchor = new ArAnchor(transformedCoordinates.X, transformedCoordinates.Y, item.Id, item.Scale);
                transformedAnchors.Add(Tuple.Create(transformedAnchor, colorValue));
            }

            SendData(PointData.ARPointers(transformedAnchors));
        }

        /// <summary>
        /// Viewer side. The AR owner ignores echoed anchors; other clients convert them from image
        /// coordinates to screen pixels and replace the trackables list as a whole.
        /// </summary>
        private void AddReceivedArPointers(IEnumerable<Tuple<ArAnchor, SKColor>> anchorsAndColors)
        {
            if (IsArModeActiveLocally)
            {
                return;
            }

            if (float.IsInfinity(Paint.StrokeWidth))
            {
                // Pointer notification
                SetColor(Paint.Color);
            }

            var transformedAnchors = new List<Tuple<ArAnchor, SKColor>>();
            foreach (var (item, colorValue) in anchorsAndColors)
            {
                var transformedCoordinates = ConvertFromImageCoordinates(item.X, item.Y);
                var transformedAnchor = new ArAnchor(transformedCoordinates.X.FromDIP(),
                    transformedCoordinates.Y.FromDIP(), item.Id, item.Scale);
                transformedAnchors.Add(Tuple.Create(transformedAnchor, colorValue));
            }

            // Assigning through the property keeps UndoPossible in step with the anchor count.
            ArTrackables = transformedAnchors;
            OnAnnotationCanvasChanged();
        }

        /// <summary>
        /// With local AR, the point is shifted into main-view pixels and tracked as an anchor whose
        /// id is the timestamp ticks. Example: with a 20 px left margin, a touch at 120 px becomes
        /// 100 px. Without local AR, the point is sent to the AR owner in image coordinates.
        /// </summary>
        private void AddArPointer(double x, double y, SKColor? color, DateTime timestamp)
        {
            if (IsArModeActiveLocally)
            {
                var (leftMargin, topMargin) = GetMainViewMarginsInPixels();
                var pixelLeft = x.FromDIP() - leftMargin;
                var pixelTop = y.FromDIP() - topMargin;

                conference.ArMedia?.TrackTouchPoint(timestamp.Ticks, pixelLeft, pixelTop, color ?? Paint.Color);

                // Only explicit colors, which come from remote users, are recorded; local touches
                // fall back to Paint.Color later.
                if (color != null)
                {
                    remoteArPointerColors[timestamp.Ticks] = color.Value;
                }
            }
            else
            {
                var transformedCoordinates = ConvertToImageCoordinates((float)x, (float)y);
                SendData(PointData.RemoteArPointer(transformedCoordinates.X, transformedCoordinates.Y, color ?? Paint.Color));
            }
        }

        /// <summary>
        /// Only the peer that matches the id and owns the main view gets the new state; every other
        /// peer is set to Stopped. Line mode switches to Pointer, since drawing lines is refused
        /// during AR.
        /// </summary>
        private void UpdateArState(Guid peerId, ArTrackingState arTrackingState)
        {
            foreach (var callPeer in CallPeers)
            {
                callPeer.ArTrackingState = callPeer.Profile.Id == peerId && callPeer.HasMainViewPermission
                    ? arTrackingState
                    : ArTrackingState.Stopped;
            }

            RaisePropertyChanged(nameof(IsArModeActiveRemotely));
            RaisePropertyChanged(nameof(IsArModeActive));
            RaisePropertyChanged(nameof(IsArButtonVisible));
            RaisePropertyChanged(nameof(IsToggleArPossible));

            // The command is started and not awaited.
            if (Mode == AnnotationMode.Line)
            {
                ToggleAnnotationModeCommand.ExecuteAsync(AnnotationMode.Pointer);
            }

            RaiseCanAnnotatePropertyChanged();
            ShowArNotificationForState(arTrackingState);
        }

        /// <summary>
        /// Anchors from the AR engine are relative to the main view, so the margins are added to
        /// get screen pixels. The result is sent to peers and stored. The canvas is not redrawn on
        /// iOS.
        /// </summary>
        private void ArTrackablesUpdated(object sender, List<ArAnchor> trackables)
        {
            if (!ArTrackables.Any() && !trackables.Any())
            {
                // on iOS, this event is sent, but contains zero anchors once AR stops - avoid sending that state
                return;
            }

            var (left, top) = GetMainViewMarginsInPixels();
            var finalTracked = trackables.Select(t =>
            {
                // Anchors placed for remote users keep their sender's color; the rest use the
                // current paint color.
                var color = remoteArPointerColors.TryGetValue(t.Id, out var stateColor) ? stateColor : Paint.Color;
                return Tuple.Create(new ArAnchor(t.X + left, t.Y + top, t.Id, t.Scale), color);
            }).ToList();

            SendArPointers(finalTracked);
            ArTrackables = finalTracked;

            if (!DeviceManager.IsIOS)
            {
                OnAnnotationCanvasChanged();
            }

            // The first anchor ends the placement hint for the rest of this AR session.
            if (!firstArAnnotationPlaced)
            {
                firstArAnnotationPlaced = true;
                DismissViewNotification(arAnnotationHintNotifcation);
            }
        }

        /// <summary>
        /// Mirrors the local AR state onto the first peer (the local user), refreshes annotation
        /// availability and broadcasts the state, so peers update their copy through UpdateArState.
        /// </summary>
        private void ArTrackingStateChanged(object sender, ArTrackingState arTrackingState)
        {
            LocalArTrackingState = arTrackingState;
            IsArTrackingInitializing = arTrackingState == ArTrackingState.Initializing;

            var callPeer = CallPeers.FirstOrDefault();
            if (callPeer != null)
            {
                callPeer.ArTrackingState = arTrackingState;
            }

            RaisePropertyChanged(nameof(IsArTrackingInitializing));
            RaisePropertyChanged(nameof(LocalArTrackingState));

            RaiseCanAnnotatePropertyChanged();
            SendData(PointData.ArStateChanged(arTrackingState));
            ShowArNotificationForState(arTrackingState);
        }

        /// <summary>
        /// Always dismisses first. Initializing and ReInitializing show their own messages, and
        /// Tracking shows guidance only before the first anchor. Every other state leaves the hint
        /// hidden.
        /// </summary>
        private void ShowArNotificationForState(ArTrackingState arTrackingState)
        {
            DismissViewNotification(arAnnotationHintNotifcation);
            switch (arTrackingState)
            {
                case ArTrackingState.Initializing:
                    arAnnotationHintNotifcation.Message = AppResources.ArAnnotationsScanInProgressNotification;
                    break;

                case ArTrackingState.ReInitializing:
                    arAnnotationHintNotifcation.Message = AppResources.ArAnnotationsTrackingLostNotification;
                    break;

                case ArTrackingState.Tracking:
                    if (!firstArAnnotationPlaced)
                    {
                        arAnnotationHintNotifcation.Message = AppResources.ArAnnotationsUserGuidanceNotification;
                    }
                    else
                    {
                        return;
                    }
                    break;

                default:
                    return;
            }

            ShowViewNotification(arAnnotationHintNotifcation);
        }

        /// <summary>
        /// TriggeredArToggle stays true for the whole toggle, so IsArButtonVisible and
        /// AnnotationModeChanged hold their state while the camera switches. Handlers are removed
        /// before being added, so repeated toggles never double-subscribe.
        /// </summary>
        private async Task ToggleAr()
        {
            TriggeredArToggle = true;

            conference.ArMedia.ArTrackablesUpdated -= ArTrackablesUpdated;
            conference.ArMedia.ArTrackablesUpdated += ArTrackablesUpdated;
            conference.ArMedia.ArTrackingStateChanged -= ArTrackingStateChanged;
            conference.ArMedia.ArTrackingStateChanged += ArTrackingStateChanged;

            try
            {
                // The result is read back from IsArModeActive instead of assumed from the request.
                await conference.ArMedia.SetArMode(!conference.ArMedia.IsArModeActive);
                if (!conference.ArMedia.IsArModeActive)
                {
                    CleanupAr();
                }
                else
                {
                    ClearAllLines(true);
                    // Line mode is not allowed during AR, so it is switched to Pointer.
                    if (Mode == AnnotationMode.Line)
                    {
                        Mode = AnnotationMode.Pointer;
                    }

                    RaiseArPropertyChangedEvents();
                    firstArAnnotationPlaced = false;
                }
            }
            finally
            {
                TriggeredArToggle = false;
            }
        }

        /// <summary>
        /// Undoes ToggleAr: hides the hint, detaches the AR events, clears anchors and lines
        /// everywhere and tells peers tracking stopped.
        /// </summary>
        private void CleanupAr()
        {
            DismissViewNotification(arAnnotationHintNotifcation);

            conference.ArMedia.ArTrackablesUpdated -= ArTrackablesUpdated;
            conference.ArMedia.ArTrackingStateChanged -= ArTrackingStateChanged;
            ClearAllLines(true);

            IsArTrackingInitializing = false;

            SendData(PointData.ArStateChanged(ArTrackingState.Stopped));

            if (Mode == AnnotationMode.Line)
            {
                Mode = AnnotationMode.Pointer;
            }

            RaiseArPropertyChangedEvents();
            firstArAnnotationPlaced = false;
        }

        /// <summary>
        /// Refreshes every property and command whose state depends on whether AR is active.
        /// </summary>
        private void RaiseArPropertyChangedEvents()
        {
            RaisePropertyChanged(nameof(IsArModeActiveLocally));
            RaisePropertyChanged(nameof(IsArModeActive));
            RaisePropertyChanged(nameof(IsArButtonVisible));
            RaisePropertyChanged(nameof(IsToggleArPossible));

            SnapshotCommand.RaiseCanExecuteChanged();
            ToggleAnnotationModeToLineCommand.RaiseCanExecuteChanged();
            CameraFrontBackSwitchCommand.RaiseCanExecuteChanged();
            FreezeCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns the main view's offset in pixels. On iOS and Android, negative offsets are
        /// clamped to zero first (a Left of -30 DIP becomes 0); elsewhere they pass through
        /// unchanged.
        /// </summary>
        private (float left, float top) GetMainViewMarginsInPixels()
        {
            var leftDip = conferenceLayout.MainViewSizeUncut.Left;
            var topDip = conferenceLayout.MainViewSizeUncut.Top;

            if (shouldCompensateArMargins)
            {
                leftDip = Math.Max(0, leftDip);
                topDip = Math.Max(0, topDip);
            }

            return (leftDip.FromDIP(), topDip.FromDIP());
        }
    }
}
