/*
 * Shows the EULA text and records its acceptance. Initialize keeps the credentials passed in as
 * its parameter and loads the EULA text. The Continue command stays disabled until IsAccepted is
 * true. On Continue with credentials present, the acceptance is stored in settings under a key per
 * user, the credentials are saved and the safety instructions page opens; without credentials it
 * only navigates back. The held credentials are cleared after each Continue.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security; 
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Eula
{
    public class EulaViewModel : BaseNotificationViewModel
    {
        private readonly ISettings settings;
        private readonly IAccountManager accountManager;
        private readonly ICredentialsManager credentialsManager;
        private readonly IAssetLoader assetLoader;
        
        /// <summary>
        /// Backs IsAccepted. The command's can-execute predicate reads it, so changes must go
        /// through the property.
        /// </summary>
        private bool isAccepted;
        /// <summary>
        /// Set by Initialize and cleared after Continue, so a second Continue without a new
        /// Initialize takes the navigate-back branch.
        /// </summary>
        private UserCredentials userCredentials;

        public SafeCommandAsync ContinueCommand { get; }
        public string Content { get; private set; }

        public bool IsAccepted
        {
            get => isAccepted;
            set
            {
                // Set returns true only on a real change, so the command re-queries its predicate
                // only then.
                if (Set(ref isAccepted, value)) ContinueCommand.RaiseCanExecuteChanged();
            }
        }
        
        protected override NavigationTarget NavigationTarget => NavigationTarget.EulaPage;
        
        public EulaViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            ISettings settings,
            IAccountManager accountManager,
            IMessenger messenger,
            ICredentialsManager credentialsManager,
            IAssetLoader assetLoader) 
            : base(manager, 
                navigationService, 
                logger, 
                dialogService, 
                notificationManager, 
                connectivity, 
                deviceManager, 
                messenger)
        {
            this.accountManager = accountManager;
            this.settings = settings;
            this.credentialsManager = credentialsManager;
            this.assetLoader = assetLoader;

            ContinueCommand = new SafeCommandAsync(Continue, () => IsAccepted);
        }

        public override async Task Initialize(object parameter = null)
        {
            // Any parameter that is not UserCredentials, including null, leaves this null, and
            // Continue then records nothing.
            userCredentials = parameter as UserCredentials;
            if (userCredentials == null) Logger.Warn("User credentials not available. Will not be saved in Credentials Manager!");
            
            await base.Initialize(parameter);

            Content = await assetLoader.LoadEula(false);
            // Content has a private setter that raises no notification, so the change is raised
            // here after loading.
            RaisePropertyChanged(nameof(Content));
        }
        
        private async Task Continue()
        {
            if (userCredentials != null)
            { 
                // The user id is read before the settings write because it forms part of the key;
                // for example, id 42 gives EULAAccepted.42.
                var userId = await accountManager.GetUserId();  // user id should be known now
                settings.AddOrUpdateValue($"EULAAccepted.{userId}", "1");
                
                Logger.Verbose("Saving credentials after accepting EULA");
                credentialsManager.SaveCredentials(userCredentials);
         
                await NavigationService.NavigateTo(NavigationTarget.SafetyInstructionPage);
            }
            else 
            {
                Logger.Warn("User credentials not available. Not saving EULA acceptance!");
                await NavigationService.GoBack(); 
            }
            userCredentials = null;
        }
    }
}
