using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    public abstract class BasePagedViewModel : BaseNotificationViewModel
    {
        private readonly IDeviceManager deviceManager;

        /// <summary>
        /// Gets the command to load the next page.
        /// </summary>
        public ICommand LoadNextPageCommand { get; }

        /// <summary>
        /// Gets the number of items to be loaded per page.
        /// </summary>
        protected virtual int PageCount => deviceManager.IsDesktop ? 60 : 25;

        /// <summary>
        /// Gets whether more items can be loaded after having reached the last page.
        /// </summary>
        protected virtual bool CanLoadMore { get; private set; }

        /// <summary>
        /// Gets the current page number.
        /// </summary>
        protected int CurrentPage { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected BasePagedViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IDialogService dialogService, IDeviceManager deviceManager, INotificationManager notificationManager, IConnectivity connectivity, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager,
                messenger)
        {
            // Kept in its own field because PageCount reads it when each page loads.
            this.deviceManager = deviceManager;
            LoadNextPageCommand = new SafeCommandAsync(LoadNextPage);
        }

        /// <inheritdoc />
        internal override void Reset()
        {
            base.Reset();
            // Resetting the view model also clears paging, so the next LoadNextPage begins at page
            // 1.
            ResetPaging();
        }

        /// <summary>
        /// Resets the paging state.
        /// </summary>
        protected virtual void ResetPaging()
        {
            CurrentPage = 0;
            // CanLoadMore starts true so the first load always runs.
            CanLoadMore = true;
        }

        /// <summary>
        /// Reset paging and load first page.
        /// </summary>
        /// <returns></returns>
        protected virtual async Task BeginLoad()
        {
            ResetPaging();
            await LoadNextPage();
        }

        /// <summary>
        /// Loads the next page if CanLoadMore is <code>true</code>.
        /// Sets IsLoading state on command execution.
        /// Updates CanLoadMore and CurrentPage after progression.
        /// Abstract method LoadNextPage(pageNumber, pageCount) will be called. 
        /// </summary>
        /// <returns>Has no return value.</returns>
        private async Task LoadNextPage()
        {
            // Once a page load returns false, further scroll requests are ignored until
            // ResetPaging or BeginLoad.
            if (!CanLoadMore)
                return;

            try
            {
                IsLoading = true;

                // Page numbers start at 1: from CurrentPage 0 the first call asks for page 1.
                if (!await LoadNextPage(CurrentPage + 1, PageCount))
                {
                    // A false result means no further pages; CurrentPage is left unchanged so it
                    // still counts the pages loaded.
                    CanLoadMore = false;
                    return;
                }

                // This is only reached on success, so a thrown exception leaves CurrentPage
                // unchanged and the same page is requested again.
                CurrentPage++;
            }
            finally
            {
                // IsLoading is cleared even when the load throws or ends paging.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns true if the page held items and loading may continue, false to stop paging.
        /// </summary>
        protected abstract Task<bool> LoadNextPage(int pageNumber, int pageCount);
    }
}
