using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Compares the app's semantic version with the minimum version the server accepts, and sends
    /// an outdated app to the forced update page.
    /// </summary>
    public class AppVersionController : IAppVersionController
    {
        private readonly ILogger logger;
        private readonly IApiService apiService;
        private readonly IAppInfo appInfo;
        private readonly INavigationServiceAsync navigationService;

        public AppVersionController(ILogger logger, IApiService apiService, IAppInfo appInfo, INavigationServiceAsync navigationService)
        {
            this.logger = logger.Tag(nameof(AppVersionController));
            this.apiService = apiService;
            this.appInfo = appInfo;
            this.navigationService = navigationService;
        }

        /// <summary>
        /// Request failures reach the caller. A version that does not parse on either side does
        /// not require an update.
        /// </summary>
        public async Task<bool> CheckIfAppUpdateIsRequired()
        {
            var minimumAppVersion = await apiService.GetMinimumAppVersionAsync();
            var appVersion = appInfo.SemanticAppVersion;

            if (!Version.TryParse(minimumAppVersion, out var minimumVersion) || !Version.TryParse(appVersion, out var currentVersion))
            {
                logger.Warn($"Unable to compare app version '{appVersion}' with minimum app version '{minimumAppVersion}'");
                return false;
            }

            // Missing parts count as 0, so "1.0" equals "1.0.0".
            var isUpdateRequired = Normalize(currentVersion) < Normalize(minimumVersion);
            if (isUpdateRequired)
            {
                logger.Info($"App version '{appVersion}' is below the minimum app version '{minimumAppVersion}'");
            }

            return isUpdateRequired;
        }

        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        public Task HandleAppUpdateRequired()
        {
            return navigationService.NavigateTo(NavigationTarget.ForceAppUpdatePage);
        }
    }
}
