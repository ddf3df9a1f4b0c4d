/*
 * Searches remote user profiles page by page and collects the results into an observable contact
 * list that subclasses fill and act on. The search command stores the search text in searchValue,
 * checks connectivity, empties the list and starts the paged base's BeginLoad. LoadNextPage
 * overrides the base paging step: it reads that same searchValue, queries through the overridable
 * SearchProfiles, and hands each non-empty page to the subclass's ProgressSearchResult. Reset and
 * an empty search both leave searchValue empty, so further page requests return false until a new
 * search is made. Notification changes re-raise the active-call banner flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Remote.Sdk.Models;
using TeleService.Shared.ApiModel;
using GalaSoft.MvvmLight.Messaging;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile
{
    public abstract class BaseAddProfilesViewModel : BasePagedViewModel
    {
        public abstract ContactListViewItem SelectedContact { get; set; }

        private readonly IApiService apiService;
        private string searchValue;
        private string emptyListMessage;
        private int searchResultCount;

        /// <summary>
        /// True only when Notifications is non-null and holds a LocalAppNotification of type
        /// ActiveCall; a null collection gives null, and "== true" turns that into false.
        /// </summary>
        public bool IsActiveCallNotificationVisible => this.Notifications?.Any(n => n is LocalAppNotification { Type: LocalAppNotificationType.ActiveCall }) == true;

        /// <summary>
        /// Holds the server's total match count, not the number of loaded items, and is reset to 0
        /// whenever the list is cleared or a search finds nothing.
        /// </summary>
        public int SearchResultCount
        {
            get => searchResultCount;
            protected set => Set(ref searchResultCount, value);
        }

        public string EmptyListMessage
        {
            get => emptyListMessage;
            set => Set(ref emptyListMessage, value);
        }

        /// <summary>
        /// Emptied here but never filled here; ProgressSearchResult in the subclass adds the items.
        /// </summary>
        public ObservableCollection<ContactListViewItem> Contacts { get; protected set; }

        public ICommand SearchCommand { get; protected set; }

        public SafeCommandAsync<ContactListViewItem> AddContactCommand { get; protected set; }

        protected BaseAddProfilesViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            IApiService apiService,
            IDeviceManager deviceManager,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, deviceManager, notificationManager, connectivity, messenger)
        {
            this.Contacts = new ObservableCollection<ContactListViewItem>();
            this.apiService = apiService;
            // The command parameter is the search text itself.
            this.SearchCommand = new SafeCommandAsync<string>(this.SearchForProfiles);
            this.AddContactCommand = new SafeCommandAsync<ContactListViewItem>(this.AddToProfiles);
        }

        internal override void Reset()
        {
            base.Reset();
            // Clearing searchValue as well as the list makes LoadNextPage return false until a new
            // search sets it again.
            this.ClearContactList();
            this.searchValue = string.Empty;
            this.EmptyListMessage = AppResources.AddContactsSearchInfo;
        }

        internal override async Task OnNotificationReceived(Notification notification)
        {
            await base.OnNotificationReceived(notification);
            // The set of notifications may have changed, so the bound banner flag is re-evaluated.
            RaisePropertyChanged(nameof(this.IsActiveCallNotificationVisible));
        }

        internal override async Task OnNotificationDismissed(Notification notification)
        {
            await base.OnNotificationDismissed(notification);
            RaisePropertyChanged("IsActiveCallNotificationVisible");
        }

        /// <summary>
        /// Returns false to mean "no page loaded": empty search text, a null or empty page, or any
        /// exception, which is handed to HandleApiException first. On success the page goes to the
        /// subclass before the count is updated, e.g. a page with TotalCount 42 sets
        /// SearchResultCount to 42.
        /// </summary>
        protected override async Task<bool> LoadNextPage(int pageNumber, int pageCount)
        {
            try
            {
                if (string.IsNullOrEmpty(this.searchValue))
                {
                    return false;
                }

                PagedModel<UserProfile> profiles =
                    await this.RegisterTask(this.SearchProfiles(this.searchValue, pageNumber, pageCount, this.BackNavigationCancellationToken));
                if (profiles == null || profiles.PageList.Count == 0)
                {
                    return false;
                }

                // If the subclass throws here, the count is left unchanged and the catch returns
                // false.
                await this.ProgressSearchResult(profiles);
                this.SearchResultCount = Convert.ToInt32(profiles.TotalCount);
                return true;
            }
            catch (Exception e)
            {
                this.HandleApiException(e, nameof(LoadNextPage));
                return false;
            }
        }

        /// <summary>
        /// Subclasses may override the query source; the default forwards every argument unchanged
        /// to the API service.
        /// </summary>
        protected virtual Task<PagedModel<UserProfile>> SearchProfiles(
            string searchValue,
            int pageNumber,
            int pageCount,
            CancellationToken cancellationToken)
        {
            return this.apiService.SearchProfiles(searchValue, pageNumber, pageCount, cancellationToken);
        }

        private async Task SearchForProfiles(string searchString)
        {
            // The text is stored before the empty check, so an empty search still replaces
            // searchValue, while the visible list is left as it was.
            this.searchValue = searchString;
            if (string.IsNullOrEmpty(this.searchValue))
            {
                return;
            }

            if (!this.Connectivity.IsConnected)
            {
                // When offline, only an error dialog is shown and the current results stay on
                // screen.
                await this.DialogService.ShowError(AppResources.ErrorSearchUsersOffline);
                return;
            }

            // Clearing first keeps the new results from being appended to those of the previous
            // search.
            this.ClearContactList();
            await this.BeginLoad();
            // After loading, an empty list switches the placeholder from the search hint to the
            // no-results message.
            if (this.Contacts == null || !this.Contacts.Any())
            {
                this.SearchResultCount = 0;
                this.EmptyListMessage = AppResources.AddContactsEmptySearchResult;
            }
        }

        private void ClearContactList()
        {
            this.EmptyListMessage = string.Empty;
            this.SearchResultCount = 0;
            this.Contacts?.Clear();
        }

        protected abstract Task ProgressSearchResult(PagedModel<UserProfile> profiles);

        protected abstract Task AddToProfiles(ContactListViewItem contact);
    }
}
