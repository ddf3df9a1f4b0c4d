/*
 * Shows the global file library. It reuses the file list's loading, grouping and actions unchanged
 * and only fixes what Initialize receives, ignoring whatever parameter the caller passes.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.FileViewer
{ 
    public class LibraryListViewModel : FileListViewModel
    {             
        public LibraryListViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            IFileManager fileManager,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IFileAccess fileAccess,
            IMessenger messenger)
            : base(manager, 
                navigationService, 
                logger, 
                dialogService, 
                fileManager, 
                notificationManager, 
                connectivity, 
                deviceManager, 
                fileAccess,
                messenger)
        {
        }
        
        public override Task Initialize(object parameter = null)
        {
            // Default carries incident -1 and DefaultLibrary mode. So the list loads unfiltered,
            // the header text is empty, each item's submenu offers Remove, and the back button
            // appears only on phones.
            return base.Initialize(FileListParameter.Default);
        }
    }
}
