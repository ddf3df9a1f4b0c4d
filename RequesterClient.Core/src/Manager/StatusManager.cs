/*
 * Keeps the user's presence status in step between local activity, push notifications and the
 * signalling server. Between OnLogin and OnLogout it listens to three events. Server UserStatus
 * notifications are stored locally. Activity changes from the tracker are pushed to the server as
 * automatic Available or Inactive. Each signalling connect reconciles the server status with the
 * last tracked activity. Manual Away or Available goes through a separate server flag, and
 * currentStatus suppresses automatic changes during calls, conferences or Away.
 */
using System;
using System.Threading.Tasks;
using TeleService.Shared.Notifications;
using TeleService.Shared.Types;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using Plugin.Connectivity.Abstractions;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class StatusManager : IStatusManager
    {
        private readonly ISignalling signalManager;
        private readonly ILogger logger;
        private readonly INotificationManager notificationManager;
        private readonly IAccountManager accountManager;
        private readonly IUserActivityTrackerManager userActivityTracker;
        private readonly IConnectivity connectivity;
        /// <summary>
        /// The last status received from the server or adopted on reconnect. The activity handler
        /// reads it to decide whether automatic changes apply.
        /// </summary>
        private UserStatus currentStatus;

        public LoginState LoginState { get; set; }

        public StatusManager(IAccountManager accountManager, ISignalling signalManager, ILogger logger, INotificationManager notificationManager, IUserActivityTrackerManager userActivityTracker, IConnectivity connectivity)
        {
            this.logger = logger.Tag(nameof(StatusManager));
            this.signalManager = signalManager;
            this.notificationManager = notificationManager;
            this.accountManager = accountManager;
            this.userActivityTracker = userActivityTracker;
            this.connectivity = connectivity;
        }

        /// <summary>
        /// Each call adds the handlers again, so calls must alternate with OnLogout to avoid
        /// duplicate handling.
        /// </summary>
        public void OnLogin()
        {
            notificationManager.NotificationReceived += NotificationReceivedHandler;
            userActivityTracker.UserActivityChanged += UserActivityChangedHandler;
            signalManager.ConnectionChanged += SignallingConnectionChanged;
            userActivityTracker.Start();
        }

        /// <summary>
        /// Detaches the activity, notification and signalling ConnectionChanged handlers
        /// added in OnLogin.
        /// </summary>
        public void OnLogout()
        {
            userActivityTracker.UserActivityChanged -= UserActivityChangedHandler;
            userActivityTracker.Stop();

            notificationManager.NotificationReceived -= NotificationReceivedHandler;
            signalManager.ConnectionChanged -= SignallingConnectionChanged;

            LoginState = LoginState.LoggedOut;
        }

        public async Task SetManualUserStatus(UserStatus status)
        {
            if (status != UserStatus.Available && status != UserStatus.Away)
            {
                throw new Exception("Invalid manual user status.");
            }

            // Away sets the manual away flag; Available clears it.
            var manualStatusState = status == UserStatus.Away;
            await signalManager.UpdateUserManualAwayStatus(manualStatusState);
        }

        public async Task<UserStatus> GetCurrentUserStatus()
        {
            try
            {
                return await signalManager.GetClientStatus();
            }
            catch (Exception exception)
            {
                logger.Error("Error fetching current user status", exception);
            }

            // Reached only after a failure, which is logged and reported as Inactive.
            return UserStatus.Inactive;
        }

        private async Task SetAutoUserStatus(UserStatus status)
        {
            if (status != UserStatus.Available && status != UserStatus.Inactive)
            {
                throw new Exception("Invalid auto user status.");
            }

            // Inactive sets the automatic away flag; Available clears it.
            var autoStatusState = status == UserStatus.Inactive;
            await signalManager.UpdateClientAwayStatus(autoStatusState);
        }

        private async void NotificationReceivedHandler(object sender, Notification e)
        {
            // Only remote UserStatus notifications whose "status" data parses as an integer are
            // handled, and that integer is cast straight to UserStatus.
            if (e is RemoteNotification remoteNotification && remoteNotification.Type == NotificationType.UserStatus && int.TryParse(remoteNotification.Data["status"], out int statusId))
            {
                await SetLocalStatus((UserStatus)statusId);
            }
        }

        private async Task SetLocalStatus(UserStatus userStatus)
        {
            try
            {
                currentStatus = userStatus;
                await accountManager.UpdateStatus(currentStatus);

                // For any status other than Available or Inactive, such as InCall or Away,
                // activity tracking stops until a later status restarts it.
                if (currentStatus != UserStatus.Available && currentStatus != UserStatus.Inactive)
                {
                    userActivityTracker.Stop();
                    return;
                }

                // Stop followed by Start re-arms the idle timer and resets the tracked state to
                // Undefined, so the next activity or timeout raises a fresh change.
                userActivityTracker.Stop();
                userActivityTracker.Start();
            }
            catch (Exception exception)
            {
                logger.Error("Failed to update local status", exception);
            }
        }

        private async void UserActivityChangedHandler(object sender, UsersActivityState e)
        {
            // Any state other than Active maps to Inactive.
            var newUserStatus = e == UsersActivityState.Active ? UserStatus.Available : UserStatus.Inactive;

            // No automatic change is made when the status already matches, or when the user is in
            // a call, in a conference or manually away.
            if (currentStatus == newUserStatus || currentStatus == UserStatus.InCall || currentStatus == UserStatus.InConference || currentStatus == UserStatus.Away)
            {
                return;
            }

            if(!connectivity.IsConnected)
            {
                return;
            }

            try
            {
                if (!signalManager.IsConnected)
                {
                    // Reconnects first so that the status update has a live connection.
                    await signalManager.Connect();
                }

                await SetAutoUserStatus(newUserStatus);
            }
            catch (Exception exception)
            {
                // Resetting the tracked state to Undefined makes the next activity or timeout
                // raise a change again, so the update gets retried.
                userActivityTracker.ForceReset();
                logger.Error("Failed to update status on user activity change", exception);
            }
        }

        private async void SignallingConnectionChanged(object sender, ConnectionState e)
        {
            if (e != ConnectionState.Connected)
            {
                return;
            }

            try
            {
                UserStatus status = await GetCurrentUserStatus();

                // && binds tighter than ||, so this tests for the two mismatches between the
                // server status and tracked activity, for example server Available while the
                // tracker last saw Inactive.
                if (status == UserStatus.Available && userActivityTracker.LastTrackedUserState == UsersActivityState.Inactive ||
                    status == UserStatus.Inactive && userActivityTracker.LastTrackedUserState == UsersActivityState.Active)
                {
                    var newUserStatus = userActivityTracker.LastTrackedUserState == UsersActivityState.Active ? UserStatus.Available : UserStatus.Inactive;
                    // The server is corrected from the tracker's state; currentStatus is not
                    // changed here.
                    await SetAutoUserStatus(newUserStatus);
                    return;
                }

                // Either the server and tracker agree, or the server status is something else such
                // as InCall; in both cases it is adopted locally.
                await SetLocalStatus(status);
            }
            catch (Exception exception)
            {
                logger.Error("Failed to fetch status on SignallingConnectionChanged", exception);
            }
        }
    }
}
