using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Shows on the app badge how many of the user's incidents hold unread messages.
    /// </summary>
    public class AppBadgeManager : IAppBadgeManager
    {
        private readonly ILogger logger;
        private readonly IApiService apiService;
        private readonly IAccountManager accountManager;
        private readonly ILocalNotificationHelper localNotificationHelper;

        public AppBadgeManager(ILogger logger, IApiService apiService, IAccountManager accountManager, ILocalNotificationHelper localNotificationHelper)
        {
            this.logger = logger.Tag(nameof(AppBadgeManager));
            this.apiService = apiService;
            this.accountManager = accountManager;
            this.localNotificationHelper = localNotificationHelper;
        }

        /// <summary>
        /// An incident counts when its last message is newer than the one the user read last.
        /// Failures are logged and leave the badge as it was.
        /// </summary>
        public async Task RefreshIncidentBadgeCount()
        {
            try
            {
                var userId = await accountManager.GetUserId();
                var incidents = await apiService.SearchIncidents(null, null, null, CancellationToken.None);

                localNotificationHelper.Badge = IncidentFactory.FromSdkList(userId, incidents)
                    .Count(incident => incident.LastAction == IncidentAction.View);
            }
            catch (Exception e)
            {
                logger.Error("Failed to refresh the incident badge count", e);
            }
        }

        public void ClearBadge()
        {
            localNotificationHelper.Badge = 0;
        }
    }
}
