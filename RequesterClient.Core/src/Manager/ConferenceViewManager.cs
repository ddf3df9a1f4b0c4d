/*
 * Tracks which call participant holds the main-view permission and shows that participant's stream
 * in the conference layout's main view. Permission requests, assignments, denials and yields
 * travel as remote notifications through signalManager, and the user sees them as local
 * notifications through notificationManager. A non-moderator's request is held in
 * waitingForPermissionParams until an assign, deny, cancel, yield or reset clears it. The
 * moderator keeps approve/deny prompts in videoPermissionRequestNotifications until it answers
 * them. Public calls, remote notifications and conference events all put their work on taskQueue,
 * and Initialize must supply an incident before most operations do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using TeleService.Shared.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Peers[0] of peerManager is taken as the local user, and the moderator is the only peer
    /// allowed to assign or deny the permission.
    /// </summary>
    public class ConferenceViewManager : IConferenceViewManager
    {
        private readonly ILogger logger;
        private readonly IConference conference;
        private readonly IConferenceLayout conferenceLayout;
        private readonly ISignalling signalManager;
        private readonly INotificationManager notificationManager;
        private readonly IGroupCallPeerManager peerManager;
        private readonly TaskQueue taskQueue;
        /// <summary>
        /// Holds a pending request: Item1 is the media to start once the permission arrives, Item2
        /// is the waiting notification, and Item3 is the completion source that
        /// RequestViewPermission awaits. It is null when nothing is pending.
        /// </summary>
        private Tuple<LocalMediaType, LocalAppNotification, TaskCompletionSource<bool>> waitingForPermissionParams;
        /// <summary>
        /// Guid.Empty means nobody holds the permission. SetViewToMainView sets it, and
        /// ClearAllNotificationsAndPermissions and UpdateViewPermission reset it.
        /// </summary>
        private Guid mainViewPermissionOwner;
        /// <summary>
        /// Used on the moderator side and keyed by the requesting user, so each user has at most
        /// one open approve/deny prompt. Entries are removed when that user is assigned, denied or
        /// yields.
        /// </summary>
        private readonly Dictionary<Guid, LocalAppNotification> videoPermissionRequestNotifications = new Dictionary<Guid, LocalAppNotification>();

        /// <summary>
        /// The main-view media, compared by reference both to decide whether the layout view must
        /// be replaced and to filter size and liveness events from other streams.
        /// </summary>
        private IStreamMedia currentMainStreamMedia;

        private Incident incident;


        public event EventHandler<Guid> ViewPermissionChanged;

        /// <summary>
        /// The Empty check keeps this false while nobody holds the permission.
        /// </summary>
        public bool HasMainViewPermission => mainViewPermissionOwner != Guid.Empty && mainViewPermissionOwner == OwnUserId;

        public IStreamMedia MainViewStreamMedia => currentMainStreamMedia;

        /// <summary>
        /// First() throws if Peers is empty, so this is only valid while the local peer is listed.
        /// </summary>
        private Guid OwnUserId => peerManager.Peers.First().Profile.Id;

        /// <summary>
        /// Joins the incident id with "/call". With no incident, the string is just "/call".
        /// </summary>
        private string CallChannel => string.Format("{0}{1}", incident?.Id, "/call");

        public ConferenceViewManager(ILogger logger, IConference conference, IConferenceLayout conferenceLayout, ISignalling signalManager, INotificationManager notificationManager, IGroupCallPeerManager peerManager)
        {
            this.logger = logger.Tag(nameof(ConferenceViewManager));
            this.conference = conference;
            this.conferenceLayout = conferenceLayout;
            this.signalManager = signalManager;
            this.notificationManager = notificationManager;
            this.peerManager = peerManager;

            // The queue is given the tagged logger.
            taskQueue = new TaskQueue(this.logger);

            // Each subscribed handler routes its work into taskQueue rather than changing state
            // directly.
            this.peerManager.ModeratorAssigned += OnModeratorAssigned;
            this.peerManager.CallVersionChanged += OnCallVersionChanged;

            this.conference.RemotePeerConnected += ConferencePeerConnected;
            this.conference.RemotePeerDisconnected += ConferencePeerDisconnected;
            this.conference.LocalMediaCreated += ConferenceLocalMediaCreated;

            this.notificationManager.NotificationReceived += HandleNotification;
        }

        /// <summary>
        /// Pending requests, prompts and the owner are cleared before the new incident is stored,
        /// so nothing from an earlier call carries over.
        /// </summary>
        public Task Initialize(Incident callIncident)
        {
            return taskQueue.Enqueue(cancellationToken =>
            {
                ClearAllNotificationsAndPermissions();
                incident = callIncident;
                return Task.CompletedTask;
            }, 30000, CancellationToken.None, nameof(Initialize));
        }

        /// <summary>
        /// Setting incident to null makes the later guarded operations log "Not initialized" and
        /// return.
        /// </summary>
        public Task Reset()
        {
            return taskQueue.Enqueue(cancellationToken =>
            {
                ClearAllNotificationsAndPermissions();
                incident = null;
                return Task.CompletedTask;
            }, 30000, CancellationToken.None, nameof(Reset));
        }

        /// <summary>
        /// This runs immediately rather than through the queue. It only replaces an incident with
        /// the same id: with incident 5 stored, an update for incident 5 is taken, an update for
        /// incident 6 throws, and a null on either side is ignored.
        /// </summary>
        public void UpdateIncident(Incident updatedIncident)
        {
            if (incident == null || updatedIncident == null)
                return;

            if (incident.Id != updatedIncident.Id)
                throw new ArgumentException("Failed to update an incident. Incident id mismatch.");

            incident = updatedIncident;
        }

        /// <summary>
        /// Falls back to Common.Size.Default when no media is in the main view or it has no known
        /// size.
        /// </summary>
        public Task UpdateStreamResolution()
        {
            var size = currentMainStreamMedia?.LastKnownStreamSize ?? Common.Size.Default;
            return conferenceLayout.UpdateLayout(size);
        }

        /// <summary>
        /// Queues the decision logic, then waits on the pending completion source outside the
        /// queued work. The completion source is finished by StopWaitingForPermission or by the
        /// waiting notification's second callback.
        /// </summary>
        public async Task RequestViewPermission(LocalMediaType localMediaToBeStarted = LocalMediaType.None)
        {
            await taskQueue.Enqueue(DoRequestViewPermission, 30000, CancellationToken.None, nameof(RequestViewPermission));

            // When the request was settled at once (moderator, existing owner, IsGlass moderator,
            // not initialized), no pending source remains and this returns immediately.
            if (waitingForPermissionParams != null && !waitingForPermissionParams.Item3.Task.IsCompleted)
                // Wait until the waiting is cancelled, or the permission is assigned to this peer. This will ensure that the application can start sending media to the WebRTC client, and only return after it is initialized.
                await waitingForPermissionParams.Item3.Task;

            // Checks run in order: initialized, not already pending, moderator, already owner,
            // moderator flagged IsGlass. Only then is a request sent to the moderator.
            async Task DoRequestViewPermission(CancellationToken cancellationToken)
            {
                if (incident == null)
                {
                    logger.Warn("Not initialized / Call probably not active!");
                    return;
                }

                if (waitingForPermissionParams != null && !waitingForPermissionParams.Item3.Task.IsCompleted)
                {
                    logger.Debug("Request already pending, ignore!");
                    return;
                }

                if (peerManager.IsModerator)
                {
                    // A moderator needs no approval: it assigns the permission to itself, which
                    // publishes the assign, and then starts the requested media directly.
                    await DoAssignViewPermission(OwnUserId);
                    logger.Debug("You are the moderator. Starting local media...");
                    await StartLocalStreamMedia(localMediaToBeStarted);
                    return;
                }
                
                if (mainViewPermissionOwner == OwnUserId)
                {
                    logger.Debug("The permission is already yours. Starting local media...");
                    await StartLocalStreamMedia(localMediaToBeStarted);
                    return;
                }

                // SingleOrDefault throws if more than one remote peer is flagged as moderator.
                var moderator = peerManager.RemotePeers.SingleOrDefault(p => p.IsModerator);
                if (moderator?.IsGlass == true)
                {
                    // The request is dropped with a short popup instead of reaching a moderator
                    // flagged IsGlass.
                    var popUpNotification = new LocalAppNotification(LocalAppNotificationType.System, AppResources.ErrorPopupTitle, AppResources.RequestViewPermissionModeratorUsingGlassWarning, null, null, 3000, 0, waitForUserDismissal: false, userImageUrl: moderator.Profile.ProfileImageThumbnailUrl);
                    await notificationManager.HandleNotification(popUpNotification);
                    return;
                }

                // The request carries the incident id and the local user's id, and is sent only to
                // the moderator.
                var videoPermissionNotification = RemoteNotification.Factory.GetRequestVideoPermissionNotification(incident.Id, peerManager.Peers[0].Profile.Id);
                // The first callback cancels the request through CancelRequestViewPermission. The
                // second only completes the pending source, which ends the wait in
                // RequestViewPermission without telling the moderator.
                var permissionObtainedNotification = new LocalAppNotification(LocalAppNotificationType.VideoPermissionRequest, string.Empty, AppResources.RequestViewPermissionWaitingForModerator, CancelRequestViewPermission, 
                    () => Task.FromResult(waitingForPermissionParams?.Item3.TrySetResult(true)), 
                    15000, 0, waitForUserDismissal: false, userImageUrl: moderator.Profile.ProfileImageThumbnailUrl);

                await signalManager.PublishToUser(peerManager.Moderator, videoPermissionNotification);
                
                // We want to cancel(dismiss) the notification when WebRTC and SignalR are in sync. The moderator assigning the permission triggers that.
                // Therefore we store the parameters from this method call in a variable and hide the notification when the permission is obtained (waitingForPermissionParams = null).
                // Awaiting the HandleNotification(permissionObtainedNotification) would only trigger when the user cancels the notification(Back button) or it times out after 15s.
                waitingForPermissionParams = Tuple.Create(localMediaToBeStarted, permissionObtainedNotification, new TaskCompletionSource<bool>());
                await notificationManager.HandleNotification(permissionObtainedNotification);
            }
        }

        /// <summary>
        /// Withdraws any pending request first, even when this user does not own the permission. An
        /// owner then stops its local media, publishes a yield on the call channel and moves the
        /// moderator's view to the main view.
        /// </summary>
        public Task YieldViewPermission()
        {
            return taskQueue.Enqueue(async cancellationToken =>
            {
                if (incident == null)
                {
                    logger.Warn("Not initialized / Call probably not active!");
                    return;
                }

                StopWaitingForPermission();

                if (mainViewPermissionOwner != OwnUserId)
                {
                    logger.Warn("Permission not owned, not sending yield.");
                    return;
                }

                try
                {
                    // If stopping media throws MediaException, the yield is never published.
                    // Errors are logged rather than rethrown, so the returned task still completes
                    // normally.
                    await StopAllLocalStreamingMedia();
                    var notification = RemoteNotification.Factory.GetYieldVideoPermissionNotification(OwnUserId);
                    await signalManager.Publish(CallChannel, notification);
                    await SetModeratorViewToMainView();
                }
                catch (MediaException me)
                {
                    logger.Error("Failed to stop local media", me);
                }
                catch (Exception e)
                {
                    logger.Error("Failed to yield video permission", e);
                }
            }, 30000, CancellationToken.None, nameof(YieldViewPermission));
        }

        /// <summary>
        /// A queued wrapper around DoAssignViewPermission, which also enforces the moderator-only
        /// rule.
        /// </summary>
        public Task AssignViewPermission(Guid userId, bool fullScreen = true)
            => taskQueue.Enqueue(ct => DoAssignViewPermission(userId), 30000, CancellationToken.None, nameof(AssignViewPermission));

        /// <summary>
        /// An empty id is ignored before anything is queued, and fullScreen false makes the queued
        /// work do nothing.
        /// </summary>
        public Task UpdateViewPermission(Guid userId, bool fullScreen = true)
        {
            if (userId == Guid.Empty)
                return Task.CompletedTask;

            return taskQueue.Enqueue(ct =>
            {
                if (!fullScreen)
                    return Task.CompletedTask;

                // The owner is cleared here, and SetViewToMainView sets it to userId again during
                // the update.
                mainViewPermissionOwner = Guid.Empty;
                return UpdateMainViewAssignmentAndStartLocalMedia(userId);
            }, 30000, CancellationToken.None, nameof(UpdateViewPermission));
        }

        /// <summary>
        /// Moderator-only. Removes the local prompt for that user, then sends the deny directly to
        /// the requester rather than to the call channel.
        /// </summary>
        public Task DenyViewPermissionRequest(Guid userId)
        {
            return taskQueue.Enqueue(async cancellationToken =>
            {
                if (incident == null)
                {
                    logger.Warn("Not initialized / Call probably not active!");
                    return;
                }

                if (!peerManager.IsModerator)
                {
                    logger.Warn("Only the moderator can deny permission requests");
                    return;
                }

                DismissVideoRequestNotififcation(userId);
                await signalManager.PublishToUser(userId, RemoteNotification.Factory.GetDenyVideoPermissionNotification());
            }, 30000, CancellationToken.None, nameof(DenyViewPermissionRequest));
        }

        /// <summary>
        /// Cancelling is sent as a yield addressed only to the moderator, whose yield handler then
        /// dismisses its prompt for this user.
        /// </summary>
        internal Task CancelRequestViewPermission()
        {
            return taskQueue.Enqueue(async cancellationToken =>
            {
                if (incident == null)
                {
                    logger.Warn("Not initialized / Call probably not active!");
                    return;
                }

                // This check only logs. Execution continues, StopWaitingForPermission does nothing
                // without a pending request, and the yield is still sent.
                if (waitingForPermissionParams == null || waitingForPermissionParams.Item3.Task.IsCompleted)
                {
                    logger.Debug("Nothing to cancel. Ignore.");
                }

                StopWaitingForPermission();

                try
                {
                    await signalManager.PublishToUser(peerManager.Moderator, RemoteNotification.Factory.GetYieldVideoPermissionNotification(OwnUserId));
                }
                catch (Exception e)
                {
                    logger.Error("Failed to cancel video permission request", e);
                }
            }, 30000, CancellationToken.None, nameof(CancelRequestViewPermission));
        }

        /// <summary>
        /// Dispatches one of the four permission notification types inside the queue. Any other
        /// type completes without effect, and the queue entry name includes the type.
        /// </summary>
        internal Task HandleNotification(RemoteNotification remoteNotification)
        {
            return taskQueue.Enqueue(cancellationToken =>
            {
                if (incident == null)
                {
                    logger.Warn("Not initialized / Call probably not active!");
                    return Task.CompletedTask;
                }

                switch (remoteNotification.Type)
                {
                    case NotificationType.VideoPermissionRequest:
                        return HandleRequestVideoPermissionNotification(remoteNotification);

                    case NotificationType.VideoPermissionAssign:
                        return HandleAssignVideoPermissionNotification(remoteNotification);

                    case NotificationType.VideoPermissionDeny:
                        return HandleDenyVideoPermissionNotification(remoteNotification);

                    case NotificationType.VideoPermissionYield:
                        return HandleYieldViewPermissionNotification(remoteNotification);

                    default:
                        return Task.CompletedTask;

                }
                
            }, 30000, CancellationToken.None, $"{nameof(HandleNotification)} {remoteNotification.Type}");
        }

        /// <summary>
        /// A moderator change invalidates all prompts, requests and the owner, then the new
        /// moderator's stream is offered to the main view.
        /// </summary>
        internal Task HandleModeratorAssigned(Guid moderatorId)
        {
            return taskQueue.Enqueue(async cancellationToken =>
            {
                ClearAllNotificationsAndPermissions();
                await SetModeratorViewToMainView();
            }, 30000, CancellationToken.None, nameof(HandleModeratorAssigned));
        }

        internal Task HandleCallVersionChanged(CallVersionChangedEventArgs args)
        {
            // Nothing to do at this point.
            return taskQueue.Enqueue(cancellationToken =>
            {
                return Task.CompletedTask;
            }, 30000, CancellationToken.None, nameof(HandleCallVersionChanged));
        }

        /// <summary>
        /// Exceptions from an async void method cannot be observed by the event source, so they are
        /// logged here. Types other than the four permission types never reach the queue.
        /// </summary>
        private async void HandleNotification(object sender, Notification notification)
        {
            if (notification is RemoteNotification remoteNotification)
            {
                switch (remoteNotification.Type)
                {
                    case NotificationType.VideoPermissionRequest:
                    case NotificationType.VideoPermissionAssign:
                    case NotificationType.VideoPermissionDeny:
                    case NotificationType.VideoPermissionYield:
                        try
                        {
                            await HandleNotification(remoteNotification);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Failed to handle notification", e);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Only the moderator shows a prompt, at most one per user, and only for a user found among
        /// the remote peers.
        /// </summary>
        private async Task HandleRequestVideoPermissionNotification(RemoteNotification remoteNotification)
        {
            if (!peerManager.IsModerator)
            {
                logger.Verbose("Not handling video permission request because not moderator.");
                return;
            }

            if (videoPermissionRequestNotifications.ContainsKey(remoteNotification.UserId))
            {
                logger.Debug("Already displaying permission request notification for user");
                return;
            }

            var peer = peerManager.RemotePeers.FirstOrDefault(p => p.Profile.Id == remoteNotification.UserId);

            if (peer == null)
            {
                logger.Error("Remote peer not found");
                return;
            }

            var notification = new LocalAppNotification(LocalAppNotificationType.VideoPermissionRequest, 
                "",
                string.Format(AppResources.RequestVideoPermissionNotificationText, peer.Profile.Name), 
                async () =>
                {
                    try
                    {
                        await AssignViewPermission(remoteNotification.UserId, true);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Approve request failed.", e);
                    }
                },
                () => DenyViewPermissionRequest(remoteNotification.UserId), 14000);
           
            // The entry is added before the notification is awaited, so a repeated request from
            // the same user meanwhile hits the ContainsKey check.
            videoPermissionRequestNotifications.Add(remoteNotification.UserId, notification);

            await notificationManager.HandleNotification(notification);
        }

        /// <summary>
        /// Runs on every client that receives the assign, including the one being assigned.
        /// </summary>
        private Task HandleAssignVideoPermissionNotification(RemoteNotification remoteNotification)
        {
            return UpdateMainViewAssignmentAndStartLocalMedia(remoteNotification.UserId);
        }

        /// <summary>
        /// Clients not being assigned stop their camera and screen share, so only the new owner
        /// streams. For example, a client that asked for ScreenShare reads ScreenShare from Item1
        /// and then starts the screen share.
        /// </summary>
        private async Task UpdateMainViewAssignmentAndStartLocalMedia(Guid userId)
        {
            if (OwnUserId != userId)
                await StopAllLocalStreamingMedia();

            await SetViewToMainView(userId);

            if (OwnUserId == userId)
            {
                // Read before StopWaitingForPermission clears the tuple. It is null when no
                // request was pending, and then no media is started.
                var videoTypeToBeStarted = waitingForPermissionParams?.Item1;
                StopWaitingForPermission();
                await StartLocalStreamMedia(videoTypeToBeStarted);
            }
        }

        /// <summary>
        /// Both null and LocalMediaType.None start nothing, as does a missing camera or screen
        /// media object.
        /// </summary>
        private Task StartLocalStreamMedia(LocalMediaType? localMediaType)
        {
            if (localMediaType == null)
                return Task.CompletedTask;

            switch (localMediaType)
            {
                case LocalMediaType.Camera:
                    if (conference.CameraMedia != null)
                        return conference.CameraMedia.StartCameraInput();
                    break;
                case LocalMediaType.ScreenShare:
                    // The screen share is started with the incident id as text and the local
                    // peer's color.
                    if (conference.ScreenMedia != null)
                        return conference.ScreenMedia.StartScreenShare(
                            incident.Id.ToString(),
                            peerManager.Peers[0].Color
                        );
                    break;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Clearing the waiting state also completes the pending source, so RequestViewPermission
        /// returns after a denial.
        /// </summary>
        private Task HandleDenyVideoPermissionNotification(RemoteNotification remoteNotification)
        {
            // Dismiss all dialogs and toasts
            StopWaitingForPermission();

            return Task.CompletedTask;
        }

        /// <summary>
        /// The moderator's prompt for the yielding user is removed in every case. The view only
        /// changes when that user is the current owner.
        /// </summary>
        private async Task HandleYieldViewPermissionNotification(RemoteNotification remoteNotification)
        {
            DismissVideoRequestNotififcation(remoteNotification.UserId);

            if (mainViewPermissionOwner != remoteNotification.UserId)
                return;

            // Moderator should always take the main view when no one else is streaming.
            if (remoteNotification.UserId == peerManager.Moderator)
                await conferenceLayout.SetIsMainViewVisible(false);
            else
                await SetModeratorViewToMainView();
        }

        /// <summary>
        /// Removing the entry before dismissing keeps the dictionary in step even if dismissal
        /// triggers further callbacks.
        /// </summary>
        private void DismissVideoRequestNotififcation(Guid userId)
        {
            if (!videoPermissionRequestNotifications.TryGetValue(userId, out var notification))
                return;

            videoPermissionRequestNotifications.Remove(userId);
            notificationManager.DismissNotification(notification, false);
        }

        /// <summary>
        /// Dismisses the waiting notification, then completes the source. TrySetResult does nothing
        /// if it was already completed. Finally the tuple is cleared so a new request can start.
        /// </summary>
        private void StopWaitingForPermission()
        {
            if (waitingForPermissionParams == null)
                return;

            notificationManager.DismissNotification(waitingForPermissionParams.Item2);
            waitingForPermissionParams.Item3.TrySetResult(true);
            waitingForPermissionParams = null;
        }

        /// <summary>
        /// Clears all notifications and pending state, then resets the owner to Guid.Empty.
        /// </summary>
        private void ClearAllNotificationsAndPermissions()
        {
            ClearAllNotifications();
            mainViewPermissionOwner = Guid.Empty;
        }

        /// <summary>
        /// Clears the local pending request as well as every moderator-side prompt.
        /// </summary>
        private void ClearAllNotifications()
        {
            StopWaitingForPermission();

            foreach (var notificationKeyValue in videoPermissionRequestNotifications)
            {
                notificationManager.DismissNotification(notificationKeyValue.Value);
            }
            videoPermissionRequestNotifications.Clear();
        }

        /// <summary>
        /// Moderator-only. For example, approving user B stops the moderator's own camera and
        /// screen share, dismisses B's prompt, publishes an assign carrying B's name (null if B is
        /// not in Peers) and shows B in the main view.
        /// </summary>
        private async Task DoAssignViewPermission(Guid userId)
        {
            if (incident == null)
            {
                logger.Warn("Not initialized / Call probably not active!");
                return;
            }

            if (!peerManager.IsModerator)
            {
                logger.Warn("Only the moderator can assign permission requests");
                return;
            }

            if (OwnUserId != userId)
                await StopAllLocalStreamingMedia();

            DismissVideoRequestNotififcation(userId);

            var name = peerManager.Peers.FirstOrDefault(p => p.Profile.Id == userId)?.Profile.Name;
            var notification = RemoteNotification.Factory.GetAssignVideoPermissionNotification(userId, name);
            await signalManager.Publish(CallChannel, notification);
            await SetViewToMainView(userId);
        }

        /// <summary>
        /// Media is chosen in this order: that user's remote screen share, the local stream when
        /// the user is the local user, then that user's remote stream. It stays null when none
        /// exists, and the owner is still set.
        /// </summary>
        private async Task SetViewToMainView(Guid userId)
        {
            IStreamMedia mediaForMainView = null;
            if (conference.RemoteScreenMedia != null && conference.RemoteScreenMedia.Item1 == userId)
                mediaForMainView = conference.RemoteScreenMedia.Item2;
            else if (OwnUserId == userId)
                mediaForMainView = conference.LocalStreamMedia;
            else
                conference.RemoteStreamMedias.TryGetValue(userId, out mediaForMainView);

            mainViewPermissionOwner = userId;
            // The layout view is only replaced when a different media object is chosen. Otherwise
            // just its visibility is refreshed.
            if (mediaForMainView != currentMainStreamMedia)
            {
                await SetStreamMediaToMainView(mediaForMainView);
            }
            else
            {
                logger.Warn($"Main view already set for '{userId}'. Ensuring the main view visibility is correct.");
                // Same media as before, so only visibility is refreshed. Both sides null hides
                // the main view.
                await conferenceLayout.SetIsMainViewVisible(currentMainStreamMedia?.IsAlive ?? false);
            }

            // Marks exactly the owner's peer, or no peer if the owner is not in Peers.
            foreach (var peer in peerManager.Peers)
            {
                peer.HasMainViewPermission = peer.Profile.Id == mainViewPermissionOwner;
            }

            // Raised after the layout and peer flags are updated, with the new owner id.
            ViewPermissionChanged?.Invoke(this, mainViewPermissionOwner);
        }

        /// <summary>
        /// currentMainStreamMedia is set first so size and liveness events from the new media pass
        /// the filters. Passing null clears and hides the main view, and exceptions are logged
        /// rather than rethrown.
        /// </summary>
        private async Task SetStreamMediaToMainView(IStreamMedia streamMedia)
        {
            try
            {
                currentMainStreamMedia = streamMedia;
                await conferenceLayout.SetMainView(streamMedia?.GetNativeView());
                await conferenceLayout.SetIsMainViewVisible(streamMedia?.IsAlive ?? false);
                await UpdateStreamResolution();
            }
            catch (Exception e)
            {
                logger.Error("Unhandled exception in SetViewToMainView", e);
            }
        }

        /// <summary>
        /// Switches only when the moderator has something to show: its remote screen share, the
        /// local media when this client is the moderator, or its remote stream. Otherwise the main
        /// view is left as it is.
        /// </summary>
        private async Task SetModeratorViewToMainView()
        {
            var moderatorId = peerManager.Moderator;
            if ((conference.RemoteScreenMedia != null && conference.RemoteScreenMedia.Item1 == moderatorId) ||
                (peerManager.IsModerator || conference.RemoteStreamMedias.ContainsKey(moderatorId)))
            {
                await SetViewToMainView(moderatorId);
            }
        }

        /// <summary>
        /// Peers without media or with an empty id are ignored. Removing each handler before adding
        /// it keeps a single subscription when the same media is reported again.
        /// </summary>
        private void ConferencePeerConnected(object sender, RemotePeerDetails e)
        {
            if (e.StreamMedia == null || e.PeerUserId.Equals(Guid.Empty))
                return;

            e.StreamMedia.StreamSizeChanged -= VideoSizeUpdated;
            e.StreamMedia.StreamSizeChanged += VideoSizeUpdated;

            e.StreamMedia.IsAliveChanged -= StreamIsAliveChanged;
            e.StreamMedia.IsAliveChanged += StreamIsAliveChanged;

            // When the connecting peer already owns the permission, its newly arrived media is put
            // into the main view.
            taskQueue.Enqueue(async ct =>
            {
                if (e.PeerUserId == mainViewPermissionOwner)
                {
                    await SetViewToMainView(e.PeerUserId);
                }
            }, 30000, CancellationToken.None, nameof(ConferencePeerConnected));
        }

        /// <summary>
        /// Only a disconnect of the owner matters. A screen-share client has the owner's media
        /// looked up again. A non-moderator owner hands the main view to the moderator, and a
        /// moderator owner's disconnect changes nothing.
        /// </summary>
        private void ConferencePeerDisconnected(object sender, RemotePeerDetails e)
        {
            taskQueue.Enqueue(async ct =>
            {
                if (e.PeerUserId != mainViewPermissionOwner)
                    return;

                if (e.IsScreenShareClient == true)
                {
                    await SetViewToMainView(mainViewPermissionOwner);
                }
                else if (e.IsModerator != true)
                {
                    await SetModeratorViewToMainView();
                }
                
            }, 30000, CancellationToken.None, nameof(ConferencePeerDisconnected));
        }

        /// <summary>
        /// Local media is subscribed without the removal step used for remote peers.
        /// </summary>
        private void ConferenceLocalMediaCreated(object sender, IStreamMedia streamMedia)
        {
            streamMedia.StreamSizeChanged += VideoSizeUpdated;
            streamMedia.IsAliveChanged += StreamIsAliveChanged;
        }

        /// <summary>
        /// Queued so the check sees the current main media. Visibility follows IsAlive for the main
        /// media only.
        /// </summary>
        private void StreamIsAliveChanged(object sender, bool isAlive)
        {
            taskQueue.Enqueue(async ct =>
            {
                if (sender is IStreamMedia streamMedia && currentMainStreamMedia == streamMedia)
                {
                    logger.Verbose($"[StreamIsAlive] Update for '{mainViewPermissionOwner}' IsSelf={HasMainViewPermission} - IsMainViewVisible = {streamMedia.IsAlive}");
                    await conferenceLayout.SetIsMainViewVisible(streamMedia.IsAlive);
                }
            }, 30000, CancellationToken.None, nameof(StreamIsAliveChanged));
        }

        /// <summary>
        /// Runs outside the queue, and the resolution update is started without being awaited.
        /// </summary>
        private void VideoSizeUpdated(object sender, Common.Size e)
        {
            if (sender is IStreamMedia streamMedia && currentMainStreamMedia == streamMedia)
            {
                UpdateStreamResolution();
            }
        }

        /// <summary>
        /// Camera is stopped before screen share. If stopping the camera throws, the screen share
        /// is not stopped and the exception reaches the caller.
        /// </summary>
        private async Task StopAllLocalStreamingMedia()
        {
            if (conference.CameraMedia != null)
                await conference.CameraMedia.StopCameraInput();

            if (conference.ScreenMedia != null)
                await conference.ScreenMedia.StopScreenShare();
        }

        /// <summary>
        /// An async void event handler, so failures from the queued moderator handling are logged
        /// here.
        /// </summary>
        private async void OnModeratorAssigned(object sender, Guid moderatorId)
        {
            try
            {
                await HandleModeratorAssigned(moderatorId);
            }
            catch (Exception e)
            {
                logger.Error("Error on Assigning Moderator", e);
            }
        }

        /// <summary>
        /// The queued work does nothing, and any failure is logged.
        /// </summary>
        private async void OnCallVersionChanged(object sender, CallVersionChangedEventArgs args)
        {
            try
            {
                await HandleCallVersionChanged(args);
            }
            catch (Exception e)
            {
                logger.Error("Error on Call Version changed", e);
            }
        }
    }
}
