/*
 * Shows or hides a single system notification that reports diagnostics mode, using the
 * notification manager; tapping the notification navigates to the debug page. The notification
 * instance is built once in the constructor and reused. Both methods can therefore find it in the
 * manager's displayed list and avoid showing a duplicate.
 */
using System.Linq;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Helper
{
    public class DiagnosticsHelper : IDiagnosticsHelper
    {
        private readonly INavigationServiceAsync navigationService;
        private readonly INotificationManager notificationManager;

        private readonly LocalAppNotification diagnosticsNotification;

        public DiagnosticsHelper(INavigationServiceAsync navigationService, INotificationManager notificationManager)
        {
            this.navigationService = navigationService;
            this.notificationManager = notificationManager;

            // The title is empty. The action captures the navigation service and runs only when
            // the notification is activated.
            diagnosticsNotification = new LocalAppNotification(
                LocalAppNotificationType.System, 
                "", 
                AppResources.DiagnosticsModeNotificationMessage, 
                async () => { await this.navigationService.NavigateTo(NavigationTarget.DebugPage); });
        }

        public async Task ShowDiagnosticsNotification()
        {
            // If it is already displayed, return, so that repeated calls do not stack a second
            // copy.
            if (notificationManager.CurrentDisplayedNotifications.Contains(diagnosticsNotification))
            {
                return;
            }

            await notificationManager.HandleNotification(diagnosticsNotification);
        }

        public void HideDiagnosticsNotification()
        {
            if (notificationManager.CurrentDisplayedNotifications.Contains(diagnosticsNotification))
            {
                notificationManager.DismissNotification(diagnosticsNotification, true);
            }
        }
    }
}
