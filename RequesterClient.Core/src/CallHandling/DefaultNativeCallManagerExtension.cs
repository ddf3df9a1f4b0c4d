/*
 * Reacts to call lifecycle reports by driving a local notification, an alert sound and page
 * navigation. ReportIncomingCall branches on the invitation state. A received invitation shows the
 * notification and alert only while the app is in the background. Accepted, connected or ended
 * states clear them. An establishing connection plays the alert again and opens the incoming-call
 * page. Accept and decline reports clear the notification and alert too. Decline also calls
 * navigation cleanup when the user is away from the main page. Outgoing-call and end-call reports
 * do nothing, and Dispose releases nothing.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;

namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    /// <summary>
    /// Default NativeCallManagerExtension implementation that makes use of local notification
    /// to signalize incoming calls and navigate to call pages based on the incoming call state.
    /// </summary>
    public class DefaultNativeCallManagerExtension : INativeCallManagerExtension
    {
        private readonly INavigationServiceAsync navigationService;
        private readonly ILocalNotificationHelper localNotificationHelper;
        private readonly IDeviceManager deviceManager;

        public DefaultNativeCallManagerExtension(
            INavigationServiceAsync navigationService, 
            ILocalNotificationHelper localNotificationHelper, 
            IDeviceManager deviceManager)
        {
            this.navigationService = navigationService;
            this.localNotificationHelper = localNotificationHelper;
            this.deviceManager = deviceManager;
        }

        public void Dispose()
        {}

        public async Task ReportIncomingCall(RemoteNotification callNotification, CallInvitationState invitationState)
        {
            switch (invitationState)
            {
                case CallInvitationState.InvitationReceived:
                    {
                        // notify with a local notification (suppress it if the app is in foreground)
                        if (!this.deviceManager.IsInForeground)
                        {
                            this.localNotificationHelper.ShowLocalInviteToCallNotification(callNotification);
                            this.localNotificationHelper.PlayNotificationAlert(NotificationAlertType.Call, true);
                        }
                        break;
                    }
                // Each of these states means the invitation no longer needs the user's attention;
                // states not listed in the switch fall through with no effect.
                case CallInvitationState.InvitationAccepted:
                case CallInvitationState.Connected:
                case CallInvitationState.InvitationCanceled:
                case CallInvitationState.InvitationDeclined:
                case CallInvitationState.CallEnded:
                    {
                        // no more local notifications needed anymore
                        this.localNotificationHelper.DismissLocalCallNotification();
                        this.localNotificationHelper.StopNotificationAlert();
                        break;
                    }
                case CallInvitationState.ConnectionEstablishing:
                    {
                        // Plays whether or not the app is in the foreground, unlike the
                        // InvitationReceived branch.
                        this.localNotificationHelper.PlayNotificationAlert(NotificationAlertType.Call, true);

                        // navigate to incoming call page unless on the main page
                        if (this.navigationService.CurrentPage != NavigationTarget.MainPage)
                        {
                            // The incoming-call page gets the caller's id and name from the
                            // notification, so callNotification must be non-null in this state.
                            await this.navigationService.NavigateTo(NavigationTarget.IncomingCallPage, new IncomingCallParameter(callNotification.UserId, callNotification.UserName));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Outgoing calls and call end need no notification handling here, so both return an
        /// already completed task.
        /// </summary>
        public Task ReportStartOutgoingCall(string displayName)
        {
            return Task.CompletedTask;
        }

        public Task ReportEndCall()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Performs the same clearing as the accepted states in ReportIncomingCall and completes
        /// synchronously.
        /// </summary>
        public Task ReportAcceptCallInvite()
        {
            this.localNotificationHelper.DismissLocalCallNotification();
            this.localNotificationHelper.StopNotificationAlert();
            return Task.CompletedTask;
        }

        public async Task ReportDeclineCallInvite()
        {
            this.localNotificationHelper.DismissLocalCallNotification();
            this.localNotificationHelper.StopNotificationAlert();

            // failsafe to get back to MainPage
            if (this.navigationService.CurrentPage != NavigationTarget.MainPage)
            {
                // The argument tells cleanup whether the user is leaving the incoming-call page;
                // any other page except the main page passes false, and on the main page no
                // cleanup runs.
                await this.navigationService.CallCleanup(this.navigationService.CurrentPage == NavigationTarget.IncomingCallPage);
            }
        }
    }
}
