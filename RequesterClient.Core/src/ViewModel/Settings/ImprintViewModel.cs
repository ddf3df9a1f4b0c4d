/*
 * Supplies the imprint page with imprint text, data protection text, a version label and an
 * optional prefix. It also exposes a command that opens the debug page when a feature toggle
 * allows it. Initialize first runs the base initialization. It then loads the two texts one after
 * the other through the asset loader, raising a change notification after each. Last, it appends
 * the current API environment to the version label. ImprintPrefix and DisplayImprintPrefix read
 * the feature config on every access and store nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Plugin.Connectivity.Abstractions;
using NavigationTarget = SelmeVex.TeleService.RequesterClient.Core.NavigationTarget;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings
{
    public class ImprintViewModel : BaseNotificationViewModel
    {
        private readonly IAppInfo appInfo;
        private readonly IFeatureConfigService featureConfigService;
        private readonly IAssetLoader assetLoader;

        /// <summary>
        /// Stays null until UpdateEnvironmentInfo succeeds. C# concatenation treats null as empty,
        /// so AppInfo shows only the version until then.
        /// </summary>
        public string EnvironmentInfo { get; private set; }

        /// <summary>
        /// For example, version "2.1.0" and environment "Test" give "2.1.0[Test]".
        /// </summary>
        public string AppInfo => appInfo.AppVersion + EnvironmentInfo;

        /// <summary>
        /// The newline separates the prefix from the imprint text. With a null or empty prefix this
        /// still returns "\n", and DisplayImprintPrefix is false.
        /// </summary>
        public string ImprintPrefix => featureConfigService.FeatureConfig.ImprintPrefix + "\n";

        public string ImprintText { get; private set; }

        public string DataProtectionText { get; private set; }

        public bool DisplayImprintPrefix => !string.IsNullOrEmpty(featureConfigService.FeatureConfig.ImprintPrefix);

        public ICommand ShowDebugCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.ImprintPage;

        public ImprintViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, IAppInfo appInfo, IDeviceManager deviceManager, IFeatureConfigService featureConfigService, IMessenger messenger, IAssetLoader assetLoader) : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.appInfo = appInfo;
            this.featureConfigService = featureConfigService;
            this.assetLoader = assetLoader;
            // The second delegate gates the command on the ShowDebugPage toggle of the feature
            // config.
            ShowDebugCommand =
                new SafeCommandAsync(
                    () => NavigationService.NavigateTo(NavigationTarget.DebugPage),
                    () =>
                        this.featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.ShowDebugPage));
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            ImprintText = await assetLoader.LoadImprint();
            RaisePropertyChanged(nameof(ImprintText));
            DataProtectionText = await assetLoader.LoadDataProtection();
            RaisePropertyChanged(nameof(DataProtectionText));
            // Runs only after both loads complete, so an exception from either loader skips it.
            // AppInfo is then never refreshed for that call.
            UpdateEnvironmentInfo();
        }

        private void UpdateEnvironmentInfo()
        {
            // Reading CurrentEnvironment may throw. A failure is only logged, and EnvironmentInfo
            // keeps its previous value.
            try
            {
                EnvironmentInfo = "[" + ApiConfigurationManager.CurrentEnvironment + "]";
                RaisePropertyChanged(nameof(AppInfo));
            }
            catch (Exception exc)
            {
                Logger.Warn("Failed to resolve environment with exception.", exc);
            }

        }
    }
}
