using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling;
using TeleService.Shared.Notifications;

namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    /// <summary>
    /// Drives the group call of one incident over the signalling hub. The caller starts the call
    /// in the room "{incidentId}/call", joins it and invites the other participants with personal
    /// notifications; an invitee accepts or declines and joins the same room. Every state change
    /// runs through one task queue, so hub callbacks, notifications and user actions never
    /// overlap.
    /// </summary>
    public class GroupCallManager : IGroupCallManager
    {
        /// <summary>
        /// Milliseconds. Joining may wait for media permissions, so call tasks get more time than
        /// the queue default.
        /// </summary>
        private const int CallTaskTimeout = 60000;

        /// <summary>
        /// Records this client binds on the hub for the other peers of a call; unbound when the
        /// call ends.
        /// </summary>
        private static readonly string[] CallRecordKeys =
        {
            Constants.RecordKeyUserId,
            Constants.RecordKeyInstanceIdKey,
            Constants.RecordKeyModerator,
            Constants.RecordKeyIsGlass,
            Constants.RecordKeyCallProtocolVersion
        };

        private readonly ILogger logger;
        private readonly ISignalling signalling;
        private readonly IConference conference;
        private readonly IGroupCallPeerManager peerManager;
        private readonly IConferenceViewManager conferenceViewManager;
        private readonly INotificationManager notificationManager;
        private readonly INativeCallManagerExtension nativeCallManagerExtension;
        private readonly INavigationServiceAsync navigationService;
        private readonly IDataManager dataManager;
        private readonly IAccountManager accountManager;
        private readonly IDeviceManager deviceManager;
        private readonly TaskQueue taskQueue;

        /// <summary>
        /// One id per app run, bound as the instance record so peers can tell this client's
        /// connections apart from the user's other devices.
        /// </summary>
        private readonly string instanceId = Guid.NewGuid().ToString();

        /// <summary>
        /// The invitation that is ringing on this device while in <see cref="CallState.PendingInvite"/>.
        /// </summary>
        private RemoteNotification pendingInvite;

        /// <summary>
        /// Goes from New to Valid once the native side shows the ringing, then to the end state
        /// passed to EndInvitation.
        /// </summary>
        private CallInvitationState invitationState;

        /// <summary>
        /// Outgoing: runs until unanswered invitations are stopped. Incoming: runs until the
        /// ringing invitation counts as unanswered.
        /// </summary>
        private Common.Timer invitationTimer;

        /// <summary>
        /// Everyone the caller invited, kept for the outgoing call page and the "nobody available"
        /// message.
        /// </summary>
        private ProfileModel[] invitedProfiles = new ProfileModel[0];

        /// <summary>
        /// Shared with the outgoing call page and changed in place by UpdateLiveParameter; null
        /// outside an outgoing call.
        /// </summary>
        private OutgoingCallLiveParameter liveParameter;

        /// <summary>
        /// Set when the hub connection closed during a call; the room must then be joined again
        /// once the connection is back.
        /// </summary>
        private bool connectionLost;

        public GroupCallManager(ILogger logger, ISignalling signalling, IConference conference, IGroupCallPeerManager peerManager,
            IConferenceViewManager conferenceViewManager, INotificationManager notificationManager, INativeCallManagerExtension nativeCallManagerExtension,
            INavigationServiceAsync navigationService, IDataManager dataManager, IAccountManager accountManager, IDeviceManager deviceManager)
        {
            // The tagged logger is also handed to the task queue, so queue entries carry the same
            // tag.
            this.logger = logger.Tag(nameof(GroupCallManager));
            this.signalling = signalling;
            this.conference = conference;
            this.peerManager = peerManager;
            this.conferenceViewManager = conferenceViewManager;
            this.notificationManager = notificationManager;
            this.nativeCallManagerExtension = nativeCallManagerExtension;
            this.navigationService = navigationService;
            this.dataManager = dataManager;
            this.accountManager = accountManager;
            this.deviceManager = deviceManager;
            taskQueue = new TaskQueue(this.logger);

            // Most handlers below enqueue their work. The connection and incident handlers run on
            // the raising thread.
            this.notificationManager.CallNotificationReceived += OnCallNotificationReceived;
            this.conference.RemotePeerConnected += OnRemotePeerConnected;
            this.conference.RemotePeerDisconnected += OnRemotePeerDisconnected;
            this.peerManager.RemotePeersLeft += OnRemotePeersLeft;
            this.signalling.ConnectionChanged += OnSignallingConnectionChanged;
            this.dataManager.IncidentUpdated += OnIncidentUpdated;
        }

        public event EventHandler<CallState> CallStateChanged;

        public event EventHandler<bool> IsReconnecting;

        public bool IsCallActive => CallState == CallState.Active;

        /// <summary>
        /// Changed only through SetState, so every change raises CallStateChanged.
        /// </summary>
        public CallState CallState { get; private set; }

        public Incident Incident { get; private set; }

        public string IncidentCallRoom { get; private set; }

        /// <summary>
        /// Also true while an invitation rings or a call is ending.
        /// </summary>
        public bool IsCallPendingOrActive => CallState != CallState.None;

        /// <summary>
        /// True while this client is in (or joining) the call room.
        /// </summary>
        private bool IsInCall => CallState == CallState.Inviting || CallState == CallState.Initializing || CallState == CallState.Active;

        public Task CallAsync(Incident incident)
        {
            // DoCall does not take the queue's cancellation token; only the 60 s task timeout is
            // passed.
            return taskQueue.Enqueue(cancellationToken => DoCall(incident), CallTaskTimeout, CancellationToken.None, nameof(CallAsync));
        }

        public Task AcceptCallInviteAsync()
        {
            return taskQueue.Enqueue(cancellationToken => DoAcceptCallInvite(), CallTaskTimeout, CancellationToken.None, nameof(AcceptCallInviteAsync));
        }

        public Task DeclineCallInviteAsync()
        {
            return taskQueue.Enqueue(cancellationToken => DoDeclineCallInvite(), CallTaskTimeout, CancellationToken.None, nameof(DeclineCallInviteAsync));
        }

        /// <summary>
        /// Only while inviting. Once an invitee answered, EndCallAsync ends the call instead. No
        /// leave is published and no ended page is shown.
        /// </summary>
        public Task CancelOutgoingCallAsync()
        {
            return taskQueue.Enqueue(cancellationToken =>
            {
                if (CallState != CallState.Inviting)
                {
                    logger.Debug($"No outgoing call to cancel in state {CallState}");
                    return Task.CompletedTask;
                }

                return TearDownCall(null, false, false);
            }, CallTaskTimeout, CancellationToken.None, nameof(CancelOutgoingCallAsync));
        }

        public Task EndCallAsync()
        {
            return taskQueue.Enqueue(cancellationToken =>
            {
                // A hang up while still joining ends the call as well.
                if (CallState != CallState.Active && CallState != CallState.Initializing)
                {
                    logger.Warn($"No call to end in state {CallState}");
                    return Task.CompletedTask;
                }

                // Publishes a leave so the peers drop this user, and shows the ended page.
                return TearDownCall(null, true, true);
            }, CallTaskTimeout, CancellationToken.None, nameof(EndCallAsync));
        }

        public Task ConnectFromBackground()
        {
            return taskQueue.Enqueue(cancellationToken => DoConnectFromBackground(), CallTaskTimeout, CancellationToken.None, nameof(ConnectFromBackground));
        }

        #region Outgoing call

        /// <summary>
        /// Refusals throw CallHandlingException in this order: no incident, already busy, then the
        /// hub's answer. Nothing is torn down for them because the state is still None.
        /// </summary>
        private async Task DoCall(Incident callIncident)
        {
            if (callIncident == null)
            {
                throw new CallHandlingException(CallHandlingExceptionType.NoAdHocCalls);
            }

            if (IsCallPendingOrActive)
            {
                throw new CallHandlingException(CallHandlingExceptionType.CallInProgress);
            }

            // Every hub query below needs the connection.
            await EnsureSignallingConnected();

            var callRoom = GetCallRoom(callIncident.Id);

            // A call already running in this incident is joined instead of started again, as
            // long as the hub lets this user in.
            if (await signalling.IsCallOngoing(callRoom))
            {
                if (!await signalling.CanAcceptCall(callRoom))
                {
                    throw new CallHandlingException(CallHandlingExceptionType.CallInProgress);
                }

                await JoinOngoingCall(callIncident);
                return;
            }

            var startCallResult = await signalling.StartCall(callRoom);
            // A null result counts as a refused start.
            if (startCallResult == null || !startCallResult.IsCallStarted)
            {
                throw new CallHandlingException(CallHandlingExceptionType.CallInProgress);
            }

            var ownUserId = await accountManager.GetUserId();
            // The hub's list may contain this user and duplicates; e.g. [A, B, B, self] invites A
            // and B only.
            var invitedUserIds = (startCallResult.Participants ?? new Guid[0])
                .Where(id => id != ownUserId)
                .Distinct()
                .ToArray();

            // Thrown before Inviting is set, so there is nothing to tear down.
            if (!invitedUserIds.Any())
            {
                throw new CallHandlingException(CallHandlingExceptionType.NoParticipantsAvailable);
            }

            logger.Info($"Call started in '{callRoom}', inviting {invitedUserIds.Length} participant(s)");

            // Set before any await that can fail, so the catch below has a state to tear down
            // from.
            SetState(CallState.Inviting);

            try
            {
                // The caller is the moderator.
                await PrepareCall(callIncident, true);

                invitedProfiles = (await dataManager.GetParticipants(invitedUserIds)).ToArray();
                foreach (var invitedUserId in invitedUserIds)
                {
                    // Invitees are tracked as peers before joining, so UpdateLiveParameter,
                    // declines and the timeout find them.
                    await peerManager.UpdatePeer(new RemotePeerDetails(invitedUserId), RemotePeerState.Invited);
                }

                liveParameter = new OutgoingCallLiveParameter();
                UpdateLiveParameter();

                await navigationService.NavigateTo(NavigationTarget.OutgoingCallPage, liveParameter);
                await nativeCallManagerExtension.ReportStartOutgoingCall(liveParameter.Name);

                // The caller is in the room before anyone is invited, so an invitee that answers
                // finds the call ongoing, and leaving the room ends it on the hub.
                await JoinConference();

                // The local user is the first peer because PrepareCall adds it first. The name may
                // be null.
                var ownName = peerManager.Peers.FirstOrDefault()?.Profile?.Name;
                foreach (var invitedUserId in invitedUserIds)
                {
                    await signalling.PublishToUser(invitedUserId,
                        RemoteNotification.Factory.GetInviteToCallNotification(callIncident.Id, ownName, ownUserId));
                }

                // Started last, so the timeout cannot fire before every invitation is sent.
                StartInvitationTimer(OnOutgoingInvitationTimeout);
            }
            catch (Exception e)
            {
                logger.Error($"Failed to call incident {callIncident.Id}", e);
                // No leave and no ended page; the error still reaches the caller.
                await TearDownCall(null, false, false);
                throw;
            }
        }

        /// <summary>
        /// No invitations are sent and the joiner is not the moderator; it goes straight to the
        /// conference page.
        /// </summary>
        private async Task JoinOngoingCall(Incident callIncident)
        {
            logger.Info($"Joining the ongoing call of incident {callIncident.Id}");

            SetState(CallState.Initializing);

            try
            {
                await PrepareCall(callIncident, false);
                await navigationService.NavigateTo(NavigationTarget.ConferencePage);

                await JoinConference();
                SetState(CallState.Active);
            }
            catch (Exception e)
            {
                logger.Error($"Failed to join the call of incident {callIncident.Id}", e);
                // A leave is published because the room may already have been joined.
                await TearDownCall(null, true, false);
                throw;
            }
        }

        /// <summary>
        /// The first invitee that answers moves the caller from the outgoing call page into the
        /// conference.
        /// </summary>
        private async Task ActivateOutgoingCall()
        {
            // Later answers and connections find the call Active and change nothing.
            if (CallState != CallState.Inviting)
            {
                return;
            }

            SetState(CallState.Initializing);
            await navigationService.NavigateTo(NavigationTarget.ConferencePage);
            SetState(CallState.Active);
        }

        /// <summary>
        /// Stops every invitation nobody answered. Without anyone left in the call, it ends; the
        /// caller that is still inviting sees that nobody was available.
        /// </summary>
        private async Task OnOutgoingInvitationTimeout()
        {
            // Clears invitationState, so another queued elapse of this timer is ignored.
            StopInvitationTimer();

            if (!IsInCall)
            {
                return;
            }

            // true, so invitees learn it was a timeout and not a hang up.
            var unansweredPeers = await CancelInvitations(true);
            logger.Info($"{unansweredPeers.Count} invitation(s) unanswered");

            UpdateLiveParameter();

            // If nobody was still ringing, the peers already in the call keep it going.
            if (unansweredPeers.Any())
            {
                await EndCallIfNoRemotePeersLeft();
            }
        }

        /// <summary>
        /// Sends a stop to every peer still invited and removes it from the call.
        /// </summary>
        private async Task<IList<RemotePeer>> CancelInvitations(bool isTimeout)
        {
            // Copied before the loop because the loop changes the peers' state. Needs Incident to
            // be set.
            var invitedPeers = peerManager.RemotePeers.Where(p => p.State == RemotePeerState.Invited).ToList();

            foreach (var invitedPeer in invitedPeers)
            {
                // A failed stop is only logged, and the peer is still marked Left, so one
                // unreachable invitee cannot keep the call open.
                try
                {
                    await signalling.PublishToUser(invitedPeer.Profile.Id, RemoteNotification.Factory.GetStopCallNotification(Incident.Id, isTimeout));
                }
                catch (Exception e)
                {
                    logger.Error($"Failed to stop the invitation of {invitedPeer.Profile.Id}", e);
                }

                await peerManager.UpdatePeer(new RemotePeerDetails(invitedPeer.Profile.Id), RemotePeerState.Left);
            }

            return invitedPeers;
        }

        /// <summary>
        /// Shows the invitees that are still ringing on the outgoing call page.
        /// </summary>
        private void UpdateLiveParameter()
        {
            if (liveParameter == null)
            {
                return;
            }

            // Invited profiles whose user is still a remote peer in any state; e.g. invited A, B
            // and C, with C gone, shows A and B.
            var remoteUserIds = peerManager.RemotePeers.Select(p => p.Profile.Id).ToList();
            var ringingProfiles = invitedProfiles.Where(p => remoteUserIds.Contains(p.Id)).ToArray();

            // Once nobody is left the call ends, so the last names stay on the page until then.
            if (!ringingProfiles.Any() && liveParameter.Name != null)
            {
                return;
            }

            liveParameter.Name = ringingProfiles.GetProfileNamesAsString(AppResources.UnknownCaller);
            liveParameter.Images = ringingProfiles.Select(p => p.ProfileImageUrl).ToArray();
        }

        #endregion

        #region Incoming call

        /// <summary>
        /// Runs in the queue, so a repeated invitation for the same incident finds PendingInvite
        /// and is dropped.
        /// </summary>
        private async Task HandleInvitation(RemoteNotification invitation)
        {
            var ownUserId = await accountManager.GetUserId();

            // A call this user started on another device.
            if (invitation.UserId == ownUserId)
            {
                return;
            }

            // Busy with another incident: the invitation is declined to the hub and to the caller
            // without ringing here.
            if (IsCallPendingOrActive)
            {
                if (IsCurrentCall(invitation))
                {
                    logger.Debug($"Already handling the call of incident {invitation.IncidentId}");
                    return;
                }

                await DeclineWhileBusy(invitation, ownUserId);
                return;
            }

            // The cache comes first and the incident is fetched only when it is missing. An
            // unknown incident is dropped without a decline.
            var callIncident = await dataManager.GetCachedIncident(invitation.IncidentId) ?? await dataManager.UpdateIncident(invitation.IncidentId);
            if (callIncident == null)
            {
                logger.Warn($"Ignoring the invitation to call incident {invitation.IncidentId}, the incident is unknown");
                return;
            }

            // Set before reporting, so the EndInvitation in the catch below finds PendingInvite
            // and the invitation.
            pendingInvite = invitation;
            invitationState = CallInvitationState.New;
            Incident = callIncident;
            IncidentCallRoom = GetCallRoom(callIncident.Id);
            SetState(CallState.PendingInvite);

            try
            {
                await nativeCallManagerExtension.ReportIncomingCall(invitation, CallInvitationState.InvitationReceived);
            }
            catch (Exception e)
            {
                logger.Error("Failed to report the incoming call", e);
                // If the native side cannot show the call, the invitation ends as failed and no
                // missed call is shown.
                await EndInvitation(CallInvitationState.Failed, CallInvitationState.CallEnded, false);
                return;
            }

            invitationState = CallInvitationState.Valid;
            // The ring timeout starts only once the call is shown. When it expires, the invitation
            // counts as unanswered and shows as a missed call.
            StartInvitationTimer(() => EndInvitation(CallInvitationState.Unanswered, CallInvitationState.InvitationCanceled, true));

            // The hub connection is needed to answer; after a start from a push it is not there
            // yet. It also tells whether the caller is still in the call.
            var reconnecting = !signalling.IsConnected;
            try
            {
                if (reconnecting)
                {
                    IsReconnecting?.Invoke(this, true);
                }

                await EnsureSignallingConnected();

                if (!await signalling.IsCallOngoing(IncidentCallRoom))
                {
                    // The caller's room is gone, so the invitation counts as ended remotely and
                    // shows as missed.
                    await EndInvitation(CallInvitationState.RemoteEnded, CallInvitationState.InvitationCanceled, true);
                    return;
                }
            }
            catch (Exception e)
            {
                // The invitation keeps ringing; answering connects again.
                logger.Error("Unable to check the incoming call on the hub", e);
            }
            finally
            {
                if (reconnecting)
                {
                    IsReconnecting?.Invoke(this, false);
                }
            }

            try
            {
                await nativeCallManagerExtension.ReportIncomingCall(invitation, CallInvitationState.ConnectionEstablishing);
            }
            catch (Exception e)
            {
                // Without a page to show (app started from a push) the local notification still
                // offers answer and decline.
                logger.Error("Failed to show the incoming call", e);
            }
        }

        /// <summary>
        /// Errors are logged and never thrown, so the running call is not disturbed.
        /// </summary>
        private async Task DeclineWhileBusy(RemoteNotification invitation, Guid ownUserId)
        {
            logger.Info($"Declining the call of incident {invitation.IncidentId}, already in a call");

            try
            {
                await signalling.DeclineCall(GetCallRoom(invitation.IncidentId));
                await signalling.PublishToUser(invitation.UserId, RemoteNotification.Factory.GetDeclineCallNotification(invitation.IncidentId, ownUserId));
            }
            catch (Exception e)
            {
                logger.Error("Failed to decline the call while busy", e);
            }
        }

        private async Task DoAcceptCallInvite()
        {
            if (CallState != CallState.PendingInvite)
            {
                logger.Warn($"No incoming call to accept in state {CallState}");
                return;
            }

            // Kept locally because the teardown in the catch clears the call data.
            var invitation = pendingInvite;
            var callIncident = Incident;
            // The ring timeout no longer applies once the user answers.
            StopInvitationTimer();

            SetState(CallState.Initializing);

            try
            {
                await nativeCallManagerExtension.ReportAcceptCallInvite();

                await EnsureSignallingConnected();

                // The caller may have left meanwhile, or another device of this user answered.
                if (!await signalling.CanAcceptCall(IncidentCallRoom))
                {
                    logger.Info($"The call of incident {callIncident.Id} can no longer be accepted");
                    // No leave is published because the room was never joined; the ended page
                    // still shows.
                    await TearDownCall(null, false, true);
                    return;
                }

                var ownUserId = await accountManager.GetUserId();

                await PrepareCall(callIncident, false);
                // The caller shows as connecting until the conference reports it.
                await peerManager.UpdatePeer(new RemotePeerDetails(invitation.UserId), RemotePeerState.Connecting);

                await navigationService.NavigateTo(NavigationTarget.ConferencePage);

                // Sent before joining, so the caller moves from the outgoing page to the
                // conference first.
                await signalling.PublishToUser(invitation.UserId, RemoteNotification.Factory.GetAcceptCallNotification(callIncident.Id, ownUserId));
                // The user's other devices stop ringing.
                await signalling.PublishToUser(ownUserId, RemoteNotification.Factory.GetCallAlreadyHandledNotification(callIncident.Id, signalling.Id));

                await JoinConference();
                SetState(CallState.Active);
            }
            catch (Exception e)
            {
                logger.Error($"Failed to accept the call of incident {callIncident.Id}", e);
                // A failure publishes a leave and shows the ended page with the error.
                await TearDownCall(e, true, true);
                return;
            }

            try
            {
                // Reported only after a successful join; a failure here leaves the call running.
                await nativeCallManagerExtension.ReportIncomingCall(invitation, CallInvitationState.Connected);
            }
            catch (Exception e)
            {
                logger.Error("Failed to report the connected call", e);
            }
        }

        /// <summary>
        /// Local state is cleared before the hub work, so a failed decline still leaves this device
        /// idle.
        /// </summary>
        private async Task DoDeclineCallInvite()
        {
            if (CallState != CallState.PendingInvite)
            {
                logger.Warn($"No incoming call to decline in state {CallState}");
                return;
            }

            var invitation = pendingInvite;
            var callRoom = IncidentCallRoom;
            StopInvitationTimer();
            ResetCallData();
            SetState(CallState.None);

            try
            {
                await EnsureSignallingConnected();
                var ownUserId = await accountManager.GetUserId();

                await signalling.DeclineCall(callRoom);

                // The caller drops this user from the call; the user's other devices stop ringing.
                var declineNotification = RemoteNotification.Factory.GetDeclineCallNotification(invitation.IncidentId, ownUserId);
                await signalling.PublishToUser(invitation.UserId, declineNotification);
                await signalling.PublishToUser(ownUserId, declineNotification);
            }
            catch (Exception e)
            {
                logger.Error($"Failed to decline the call of incident {invitation.IncidentId}", e);
            }

            // Reported even when the hub calls failed.
            await nativeCallManagerExtension.ReportDeclineCallInvite();
        }

        /// <summary>
        /// Ends the ringing invitation without a call: the native side is told why, an unanswered
        /// or cancelled invitation shows up as a missed call, and the incoming call page is left.
        /// </summary>
        private async Task EndInvitation(CallInvitationState endState, CallInvitationState reportedState, bool showMissedCall)
        {
            // Only a ringing invitation ends here; later timeouts or notices for the same
            // invitation do nothing.
            if (CallState != CallState.PendingInvite)
            {
                return;
            }

            var invitation = pendingInvite;
            StopInvitationTimer();
            invitationState = endState;
            logger.Info($"Invitation to the call of incident {invitation.IncidentId} ended: {invitationState}");

            ResetCallData();
            SetState(CallState.None);

            try
            {
                await nativeCallManagerExtension.ReportIncomingCall(invitation, reportedState);
            }
            catch (Exception e)
            {
                logger.Error("Failed to report the end of the invitation", e);
            }

            if (showMissedCall)
            {
                await notificationManager.HandleNotification(
                    RemoteNotification.Factory.GetMissedCallNotification(invitation.IncidentId, invitation.UserName, invitation.UserId));
            }

            // The flag tells CallCleanup whether the incoming call page is showing.
            await navigationService.CallCleanup(navigationService.CurrentPage == NavigationTarget.IncomingCallPage);
        }

        #endregion

        #region Call notifications

        /// <summary>
        /// async void handler: every exception has to be caught here, or it would escape to the
        /// synchronization context.
        /// </summary>
        private async void OnCallNotificationReceived(object sender, RemoteNotification notification)
        {
            try
            {
                await taskQueue.Enqueue(cancellationToken => HandleCallNotification(notification), CallTaskTimeout, CancellationToken.None, nameof(OnCallNotificationReceived));
            }
            catch (Exception e)
            {
                logger.Error($"Failed to handle call notification {notification}", e);
            }
        }

        /// <summary>
        /// Runs inside the queue. Unknown types are ignored.
        /// </summary>
        private Task HandleCallNotification(RemoteNotification notification)
        {
            logger.Info($"Call notification received {notification}");

            switch (notification.Type)
            {
                case NotificationType.CallRequest:
                    return HandleInvitation(notification);
                case NotificationType.CallAccept:
                    return HandleInvitationAccepted(notification);
                case NotificationType.CallDecline:
                    return HandleInvitationDeclined(notification);
                case NotificationType.CallAlreadyHandled:
                    return HandleCallAlreadyHandled(notification);
                case NotificationType.CallHangUp:
                    return HandleStopCall(notification);
                case NotificationType.CallLeave:
                    return HandlePeerLeft(notification);
                case NotificationType.CallAssignedModerator:
                    return HandleModeratorAssigned(notification);
                default:
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Only the caller of this call reacts. The accepting peer shows as connecting and the
        /// outgoing page moves on to the conference.
        /// </summary>
        private async Task HandleInvitationAccepted(RemoteNotification notification)
        {
            if (!IsInCall || !IsCurrentCall(notification))
            {
                return;
            }

            await peerManager.UpdatePeer(new RemotePeerDetails(notification.UserId), RemotePeerState.Connecting);
            await ActivateOutgoingCall();
        }

        private async Task HandleInvitationDeclined(RemoteNotification notification)
        {
            if (!IsCurrentCall(notification))
            {
                return;
            }

            if (CallState == CallState.PendingInvite)
            {
                // Declined by this user on another device.
                if (notification.UserId == await accountManager.GetUserId())
                {
                    await EndInvitation(CallInvitationState.DeclinedElsewhere, CallInvitationState.InvitationDeclined, false);
                }

                return;
            }

            // Only a ringing invitation can be declined; the same user may be in the call on
            // another device.
            if (!IsInCall || !peerManager.RemotePeers.Any(p => p.Profile.Id == notification.UserId && p.State == RemotePeerState.Invited))
            {
                return;
            }

            await peerManager.UpdatePeer(new RemotePeerDetails(notification.UserId), RemotePeerState.Declined);
            UpdateLiveParameter();

            await EndCallIfNoRemotePeersLeft();
        }

        private Task HandleCallAlreadyHandled(RemoteNotification notification)
        {
            if (CallState != CallState.PendingInvite || !IsCurrentCall(notification))
            {
                return Task.CompletedTask;
            }

            // A missing id counts as another device. The id is compared in lower case.
            notification.Data.TryGetValue(NotificationKeys.KeyPathSignallingId, out var handlingClientId);
            if (handlingClientId != null && handlingClientId == signalling.Id?.ToLowerInvariant())
            {
                return Task.CompletedTask;
            }

            return EndInvitation(CallInvitationState.AnsweredElsewhere, CallInvitationState.InvitationAccepted, false);
        }

        private Task HandleStopCall(RemoteNotification notification)
        {
            if (CallState != CallState.PendingInvite || !IsCurrentCall(notification))
            {
                return Task.CompletedTask;
            }

            // A missing or unparsable flag counts as a normal hang up; e.g. "True" gives
            // Unanswered, "yes" gives RemoteEnded.
            var isTimeout = notification.Data.TryGetValue(NotificationKeys.KeyPathIsTimeout, out var isTimeoutValue) &&
                            bool.TryParse(isTimeoutValue, out var parsedIsTimeout) && parsedIsTimeout;

            return EndInvitation(isTimeout ? CallInvitationState.Unanswered : CallInvitationState.RemoteEnded, CallInvitationState.InvitationCanceled, true);
        }

        private async Task HandlePeerLeft(RemoteNotification notification)
        {
            if (!IsInCall || !IsCurrentCall(notification))
            {
                return;
            }

            // A leave from someone this client never saw in the call changes nothing.
            if (!peerManager.RemotePeers.Any(p => p.Profile.Id == notification.UserId))
            {
                return;
            }

            await peerManager.UpdatePeer(new RemotePeerDetails(notification.UserId), RemotePeerState.Left);
            UpdateLiveParameter();

            await EndCallIfNoRemotePeersLeft();
        }

        /// <summary>
        /// Also runs while inviting, so the new role is bound before anyone joins.
        /// </summary>
        private async Task HandleModeratorAssigned(RemoteNotification notification)
        {
            if (!IsInCall)
            {
                return;
            }

            peerManager.HandleModeratorAssignedNotification(notification);

            // Peers joining later read the moderator from the bound record.
            await signalling.Bind(new[]
            {
                Tuple.Create(Constants.RecordKeyModerator, JsonConvert.SerializeObject(peerManager.IsModerator))
            });
        }

        /// <summary>
        /// Notifications published to the call room; they take the same path as personal
        /// notifications, so call and view permission handlers receive them.
        /// </summary>
        private async void OnConferenceNotification(string payload)
        {
            try
            {
                var notification = RemoteNotification.Factory.FromJsonDataPayload(payload);
                if (notification == null)
                {
                    logger.Warn($"Unable to parse conference notification: {payload}");
                    return;
                }

                // Tags the notification as received over the call room.
                notification.SourceChannel = "signalling";
                await notificationManager.HandleNotification(notification);
            }
            catch (Exception e)
            {
                logger.Error("Failed to handle conference notification", e);
            }
        }

        #endregion

        #region Conference and connection events

        private async void OnRemotePeerConnected(object sender, RemotePeerDetails peerDetails)
        {
            try
            {
                await taskQueue.Enqueue(async cancellationToken =>
                {
                    // Events that arrive after a teardown are ignored.
                    if (!IsInCall)
                    {
                        return;
                    }

                    // A connection also counts as an answer, so the caller moves on even if the
                    // accept notice never arrives.
                    await peerManager.UpdatePeer(peerDetails, RemotePeerState.Connected, cancellationToken);
                    await ActivateOutgoingCall();
                }, CallTaskTimeout, CancellationToken.None, nameof(OnRemotePeerConnected));
            }
            catch (Exception e)
            {
                logger.Error($"Failed to handle the connected peer {peerDetails?.PeerUserId}", e);
            }
        }

        /// <summary>
        /// A lost connection leaves the peer time to come back; the peer manager removes it after
        /// its timeout and reports when nobody is left.
        /// </summary>
        private async void OnRemotePeerDisconnected(object sender, RemotePeerDetails peerDetails)
        {
            try
            {
                await taskQueue.Enqueue(cancellationToken =>
                {
                    if (!IsInCall)
                    {
                        return Task.CompletedTask;
                    }

                    return peerManager.UpdatePeer(peerDetails, RemotePeerState.Disconnected, cancellationToken);
                }, CallTaskTimeout, CancellationToken.None, nameof(OnRemotePeerDisconnected));
            }
            catch (Exception e)
            {
                logger.Error($"Failed to handle the disconnected peer {peerDetails?.PeerUserId}", e);
            }
        }

        private async void OnRemotePeersLeft(object sender, EventArgs e)
        {
            try
            {
                await taskQueue.Enqueue(cancellationToken =>
                {
                    if (!IsInCall)
                    {
                        return Task.CompletedTask;
                    }

                    return EndCallIfNoRemotePeersLeft();
                }, CallTaskTimeout, CancellationToken.None, nameof(OnRemotePeersLeft));
            }
            catch (Exception exception)
            {
                logger.Error("Failed to end the call after all peers left", exception);
            }
        }

        /// <summary>
        /// Not queued: the flag and the reconnecting events are set right away. Only the rejoin
        /// goes through the queue.
        /// </summary>
        private async void OnSignallingConnectionChanged(object sender, ConnectionState connectionState)
        {
            // Also skipped while an invitation rings or the call is ending.
            if (!IsInCall)
            {
                return;
            }

            switch (connectionState)
            {
                case ConnectionState.Disconnected:
                    // The hub drops the subscriptions of a closed connection, so the room has to
                    // be joined again.
                    connectionLost = true;
                    IsReconnecting?.Invoke(this, true);
                    break;
                case ConnectionState.Connecting:
                    IsReconnecting?.Invoke(this, true);
                    break;
                case ConnectionState.Connected:
                    // A reconnect without a dropped connection needs no rejoin.
                    if (!connectionLost)
                    {
                        IsReconnecting?.Invoke(this, false);
                        break;
                    }

                    try
                    {
                        await ConnectFromBackground();
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to reconnect the call", e);
                    }

                    break;
            }
        }

        private async Task DoConnectFromBackground()
        {
            if (!IsInCall)
            {
                return;
            }

            IsReconnecting?.Invoke(this, true);

            try
            {
                await EnsureSignallingConnected();

                // The call ended while this client was away.
                if (!await signalling.IsCallOngoing(IncidentCallRoom))
                {
                    logger.Info($"The call of incident {Incident.Id} ended while the connection was lost");
                    // Shows the ended page with the reason. No leave is published because the room
                    // is gone.
                    await TearDownCall(new SignalException(0, "Call ended while disconnected"), false, true);
                    return;
                }

                // Also rejoins when the conference dropped while the hub stayed connected.
                if (connectionLost || !conference.HasConferenceActive)
                {
                    logger.Info($"Joining '{IncidentCallRoom}' again");

                    // The old conference is left first, so the room is not joined twice.
                    if (conference.HasConferenceActive)
                    {
                        await conference.LeaveConference();
                    }

                    await JoinConference();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to connect the call again", e);
                await TearDownCall(e, false, true);
            }
            finally
            {
                // Always clears the reconnecting flag, even after a teardown.
                IsReconnecting?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Runs on the raising thread, outside the queue. Only an update of the current incident is
        /// taken over.
        /// </summary>
        private void OnIncidentUpdated(object sender, UpdateIncidentEventArgs e)
        {
            if (Incident == null || e?.Incident == null || e.Incident.Id != Incident.Id)
            {
                return;
            }

            Incident = e.Incident;
            peerManager.UpdateIncident(e.Incident);
            conferenceViewManager.UpdateIncident(e.Incident);
        }

        #endregion

        #region Call lifecycle helpers

        /// <summary>
        /// Sets up the incident, the peers with the local user first and the view permissions.
        /// </summary>
        private async Task PrepareCall(Incident callIncident, bool isModerator)
        {
            Incident = callIncident;
            IncidentCallRoom = GetCallRoom(callIncident.Id);

            // The peer manager only reads profiles from local data.
            await dataManager.GetParticipants(callIncident.ParticipantIds);

            // Called before the local user is added, so the local user is the first peer.
            await peerManager.Initialize(callIncident);
            var ownUserId = await accountManager.GetUserId();
            await peerManager.UpdatePeer(
                new RemotePeerDetails(ownUserId, null, CallProtocolVersion.Current, isModerator, null, deviceManager.IsGlass),
                RemotePeerState.Connected);

            await conferenceViewManager.Initialize(callIncident);
        }

        /// <summary>
        /// Binds the records the other peers read from this client, then joins the call room.
        /// </summary>
        private async Task JoinConference()
        {
            var ownUserId = await accountManager.GetUserId();

            // Record values are JSON encoded.
            await signalling.Bind(new[]
            {
                Tuple.Create(Constants.RecordKeyUserId, JsonConvert.SerializeObject(ownUserId.ToString())),
                Tuple.Create(Constants.RecordKeyInstanceIdKey, JsonConvert.SerializeObject(instanceId)),
                Tuple.Create(Constants.RecordKeyModerator, JsonConvert.SerializeObject(peerManager.IsModerator)),
                Tuple.Create(Constants.RecordKeyIsGlass, JsonConvert.SerializeObject(deviceManager.IsGlass)),
                Tuple.Create(Constants.RecordKeyCallProtocolVersion, JsonConvert.SerializeObject(CallProtocolVersion.Current))
            });

            logger.Info($"Joining conference '{IncidentCallRoom}'");
            // The records are bound before the join, so peers find them as soon as this client
            // appears; e.g. a flag is bound as true or false, the user id as a quoted string.
            await conference.JoinConference(IncidentCallRoom, OnConferenceNotification);
            // Cleared only after the join succeeded.
            connectionLost = false;
        }

        /// <summary>
        /// While still inviting, an empty call ends as "nobody available" without a leave.
        /// Otherwise it ends normally with a leave.
        /// </summary>
        private async Task EndCallIfNoRemotePeersLeft()
        {
            if (peerManager.RemotePeers.Any())
            {
                return;
            }

            // Nobody answered an outgoing call.
            if (CallState == CallState.Inviting)
            {
                await TearDownCall(new CallHandlingException(CallHandlingExceptionType.NoParticipantsAvailable, invitedProfiles), false, true);
                return;
            }

            await TearDownCall(null, true, true);
        }

        /// <summary>
        /// Leaves the call: peers are told, the room is left, all call data is reset and the call
        /// ends on the ended call page, or on the page before the call pages.
        /// </summary>
        /// <param name="reason">Why the call ended; null for a normal end.</param>
        /// <param name="publishLeave">Tell the peers in the room that this user left.</param>
        /// <param name="showEndedPage">Show the ended call page instead of going back.</param>
        private async Task TearDownCall(Exception reason, bool publishLeave, bool showEndedPage)
        {
            // Guard against running twice: a teardown started while Ending returns here.
            if (CallState == CallState.None || CallState == CallState.Ending)
            {
                return;
            }

            // Stopped before any await, so a queued timeout finds another timer and does nothing.
            StopInvitationTimer();
            SetState(CallState.Ending);

            // Kept locally because ResetCallData below clears Incident.
            var callIncident = Incident;

            try
            {
                var ownUserId = await accountManager.GetUserId();

                if (publishLeave && callIncident != null)
                {
                    await signalling.Publish(IncidentCallRoom, RemoteNotification.Factory.GetLeaveCallNotification(callIncident.Id, ownUserId));
                }

                // Invitees still ringing are stopped when nobody who could take them stays in the
                // call.
                if (callIncident != null && !peerManager.RemotePeers.Any(p => p.State != RemotePeerState.Invited))
                {
                    // Needs Incident set, so this runs before ResetCallData.
                    await CancelInvitations(false);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to notify the peers about the end of the call", e);
            }

            // Each step has its own catch, so one failure does not skip leaving the room,
            // unbinding or resetting.
            try
            {
                if (conference.HasConferenceActive)
                {
                    await conference.LeaveConference();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to leave the conference", e);
            }

            try
            {
                await signalling.Unbind(CallRecordKeys);
            }
            catch (Exception e)
            {
                logger.Error("Failed to unbind the call records", e);
            }

            // Copied before Reset, because Reset clears the history that the ended page lists.
            var callProfiles = peerManager.PeerHistory.ToArray();

            await conferenceViewManager.Reset();
            peerManager.Reset();

            try
            {
                await nativeCallManagerExtension.ReportEndCall();
            }
            catch (Exception e)
            {
                logger.Error("Failed to report the end of the call", e);
            }

            // The state returns to None only after cleanup, so new calls are refused until then.
            ResetCallData();
            SetState(CallState.None);

            logger.Info($"Call of incident {callIncident?.Id} ended" + (reason != null ? $": {reason.Message}" : string.Empty));

            if (showEndedPage)
            {
                // A normal end closes the page by itself; an error stays until the user closes it.
                await navigationService.NavigateTo(NavigationTarget.EndedCallPage, new CallEndedParameter(callProfiles, reason, reason == null));
            }
            else
            {
                await navigationService.CallCleanup(IsCallPage(navigationService.CurrentPage));
            }
        }

        private void ResetCallData()
        {
            Incident = null;
            IncidentCallRoom = null;
            pendingInvite = null;
            invitedProfiles = new ProfileModel[0];
            liveParameter = null;
            connectionLost = false;
        }

        private void SetState(CallState newState)
        {
            // Setting the same state again raises no event.
            if (CallState == newState)
            {
                return;
            }

            logger.Info($"Call state {CallState} -> {newState}");
            CallState = newState;
            CallStateChanged?.Invoke(this, newState);
        }

        private void StartInvitationTimer(Func<Task> onTimeout)
        {
            StopInvitationTimer();

            // Declared first so the callback can compare against its own timer instance.
            Common.Timer timer = null;
            // The constant is in seconds and the timer takes milliseconds.
            timer = new Common.Timer(() => OnInvitationTimerElapsed(timer, onTimeout), Constants.CallTimeoutInSeconds * 1000);
            invitationTimer = timer;
        }

        private void StopInvitationTimer()
        {
            invitationTimer?.Dispose();
            invitationTimer = null;
        }

        private async void OnInvitationTimerElapsed(Common.Timer timer, Func<Task> onTimeout)
        {
            try
            {
                // A timer stopped while this waited in the queue no longer counts.
                await taskQueue.Enqueue(cancellationToken => invitationTimer == timer ? onTimeout() : Task.CompletedTask,
                    CallTaskTimeout, CancellationToken.None, nameof(OnInvitationTimerElapsed));
            }
            catch (Exception e)
            {
                logger.Error("Failed to handle the invitation timeout", e);
            }
        }

        /// <summary>
        /// Connects only when needed; an exception from Connect reaches the caller.
        /// </summary>
        private async Task EnsureSignallingConnected()
        {
            if (!signalling.IsConnected)
            {
                await signalling.Connect();
            }
        }

        private bool IsCurrentCall(RemoteNotification notification)
        {
            // False while no call data is held.
            return Incident != null && notification.IncidentId == Incident.Id;
        }

        private static string GetCallRoom(long incidentId)
        {
            // e.g. incident 42 gives "42" followed by Constants.CallRoomSuffix.
            return $"{incidentId}{Constants.CallRoomSuffix}";
        }

        private static bool IsCallPage(NavigationTarget page)
        {
            // Pages that CallCleanup may leave after a teardown.
            return page == NavigationTarget.OutgoingCallPage || page == NavigationTarget.IncomingCallPage ||
                   page == NavigationTarget.ConferencePage || page == NavigationTarget.EndedCallPage;
        }

        #endregion
    }
}
