/*
 * Keeps the contacts tab's list, split into a favourites group shown first and an all-contacts
 * group, each ordered by name. Initialize loads cached contacts only when no groups exist yet and
 * then refreshes from the server; full loads rebuild the groups through UpdateContactGroups.
 * Single changes, such as an added contact, a favourite toggle or a removal, patch the existing
 * groups in place through RemoveContactFromGroup and AddContactListViewItem. The messenger
 * registrations made in the constructor are undone in Cleanup. Each list item carries callbacks
 * for opening the contact's profile and for its options submenu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts
{
    public class ContactListViewModel : BaseListViewModel
    {
        private readonly IFeatureConfigService featureConfigService;
        private readonly IAccountManager accountManager;
        private ObservableCollection<LabelGroup<ContactListViewItem>> contactGroups;
        private ContactListViewItem selectedContact;

        public ICommand AddContactCommand { get; }

        public ContactListViewItem SelectedContact
        {
            get => this.selectedContact;
            set
            {
                // Set returns false when the value is unchanged, so choosing the already selected
                // item does nothing; navigation happens only for a new non-null selection.
                if (!this.Set(ref this.selectedContact, value) || this.selectedContact == null)
                {
                    return;
                }

                NavigationService.NavigateTo(NavigationTarget.ContactProfilePage, value.Model);
            }
        }

        public ObservableCollection<LabelGroup<ContactListViewItem>> ContactGroups
        {
            get => this.contactGroups;
            set => this.Set(ref this.contactGroups, value);
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.MainPageContactsPage;

        public ContactListViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            IAccountManager accountManager,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IFeatureConfigService featureConfigService,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.featureConfigService = featureConfigService;
            this.accountManager = accountManager;

            MessengerInstance.Register<ContactAddedMessage>(this, this.OnContactAdded, false);
            MessengerInstance.Register<ContactFavouriteChangedMessage>(this, this.OnContactFavouriteChanged, false);

            AddContactCommand = new SafeCommandAsync(() =>
            {
                // Clearing the selection lets a later tap on the same contact count as a change
                // and navigate again.
                SelectedContact = null;
                return NavigationService.NavigateTo(NavigationTarget.AddContactsPage);
            });
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            IsLoading = true;

            await InitializeFromCache();
            await Refresh();

            IsLoading = false;
        }

        public override void Cleanup()
        {
            base.Cleanup();

            MessengerInstance.Unregister<ContactAddedMessage>(this);
            MessengerInstance.Unregister<ContactFavouriteChangedMessage>(this);
        }

        internal override async Task DoRefresh()
        {
            var contacts = await this.RegisterTask(this.Manager.RequestAllContacts(BackNavigationCancellationToken));
            UpdateContactGroups(contacts);
        }

        internal async Task RemoveContact(Contact contact)
        {
            // The "$" placeholder in the resource text is replaced by the contact's name.
            string message = AppResources.ContactDeleteMessage.Replace("$", contact.Name);
            bool confirm = await DialogService.ShowTwoButtonDialog(
                message,
                AppResources.ContactRemove,
                AppResources.ContactRemove,
                AppResources.GeneralCancel);

            if (!confirm)
            {
                return;
            }

            try
            {
                // If the contact being removed is the selected one, navigation first returns to
                // this page.
                var selectedContactModel = this.SelectedContact?.Model;
                if (contact == selectedContactModel)
                {
                    await NavigationService.GoBackUntil(this.NavigationTarget);
                }

                // The item leaves the list before the server delete runs.
                RemoveContactFromGroup(contact);
                await this.Manager.DeleteContact(contact);
            }
            catch (Refit.ApiException aex)
            {
                // A server error status ends the removal silently, and other API errors are
                // rethrown to the caller; the general catch below does not see them, because an
                // exception thrown inside a catch clause is not handled by its sibling clauses.
                if (aex.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return;
                }

                throw;
            }
            catch (Exception ex)
            {
                HandleApiException(ex);
            }
        }

        internal async Task ChangeContactFavourite(Contact contact)
        {
            try
            {
                // The flag is flipped first so that AddContactListViewItem reinserts the removed
                // item into the group that matches the new state.
                contact.IsFavourite = !contact.IsFavourite;
                this.AddContactListViewItem(RemoveContactFromGroup(contact));
                await this.Manager.ChangeContactFavourite(contact);
            }
            catch (Exception ex)
            {
                HandleApiException(ex);
            }
        }

        private async Task InitializeFromCache()
        {
            // Cached contacts fill the list only before anything has been loaded, so a later call
            // never overwrites fresher data.
            if (ContactGroups == null)
            {
                var contacts = await this.Manager.GetCachedContacts();
                UpdateContactGroups(contacts);
            }
        }

        private async Task HandleContactItemSubmenuClick(Contact contact)
        {
            var sheets = new Dictionary<string, AutomationIdContainer<ContactSubmenuSelection>>();

            // The remove option is offered only to expert users while that feature toggle is on;
            // the favourite option below is always offered, labelled by the current state.
            if (await this.accountManager.GetCachedAccountModel() is var accountModel
                && accountModel.UserType == global::TeleService.Shared.Types.UserType.ExpertUser
                && this.featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.ExpertsCanRemoveContacts))
            {
                sheets.Add(
                    AppResources.ContactRemove,
                    AutomationIdContainer<ContactSubmenuSelection>.Create(ContactSubmenuSelection.Remove, "contactListScreen_optionsRemove_button"));
            }

            sheets.Add(
                contact.IsFavourite ? AppResources.ContactRemoveFavorite : AppResources.ContactAddFavorite,
                AutomationIdContainer<ContactSubmenuSelection>.Create(ContactSubmenuSelection.Favorite, "contactListScreen_optionsFavorite_button"));

            AutomationIdContainer<ContactSubmenuSelection> selectedElement = await DialogService.ShowActionSheet(sheets);

            // A null result means the sheet was dismissed without a choice.
            if (selectedElement == null)
            {
                return;
            }

            switch (selectedElement.Element)
            {
                case ContactSubmenuSelection.Remove:
                    await this.RemoveContact(contact);
                    break;
                case ContactSubmenuSelection.Favorite:
                    await this.ChangeContactFavourite(contact);
                    break;
            }
        }

        private async Task HandleContactSelected(Contact contact)
        {
            await NavigationService.NavigateTo(NavigationTarget.ContactProfilePage, contact);
        }

        private void UpdateContactGroups(IEnumerable<Contact> newContacts)
        {
            if (newContacts == null)
            {
                return;
            }

            SelectedContact = null;
            // Each model is wrapped in an item carrying the selection and submenu callbacks, then
            // grouped by the overload below.
            UpdateContactGroups(newContacts.Select(c => new ContactListViewItem(c, this.HandleContactSelected, this.HandleContactItemSubmenuClick)));
        }

        private void UpdateContactGroups(IEnumerable<ContactListViewItem> newContacts)
        {
            if (newContacts == null)
            {
                return;
            }

            SelectedContact = null;
            // Grouping by the favourite flag gives at most two groups, and sorting the keys
            // descending puts true first. For example, Ann (favourite), Cid and Bob become
            // Favorites [Ann] followed by All [Bob, Cid]; an empty input gives an empty
            // collection.
            ContactGroups = new ObservableCollection<LabelGroup<ContactListViewItem>>(
                newContacts
                .GroupBy(c => c.Model.IsFavourite)
                .OrderByDescending(group => group.Key)
                .Select(group =>
                    new LabelGroup<ContactListViewItem>(
                        group.Key ? AppResources.LabelFavorites : AppResources.LabelContactGroupHeaderAll,
                        group.OrderBy(c => c.Model.Name))));
        }

        private void OnContactAdded(ContactAddedMessage contactAddedMessage)
        {
            // The item is created with the same callbacks as items built by a full load; an Id
            // already present in its group is skipped.
            this.AddContactListViewItem(new ContactListViewItem(contactAddedMessage.Contact, this.HandleContactSelected, this.HandleContactItemSubmenuClick));
        }

        private void OnContactFavouriteChanged(ContactFavouriteChangedMessage message)
        {
            // Removing and then re-adding moves the item into the group matching its new flag; if
            // the contact is not found, null is returned and nothing is added.
            this.AddContactListViewItem(this.RemoveContactFromGroup(message.Contact));
        }

        private void AddContactListViewItem(ContactListViewItem contact)
        {
            if (contact == null)
            {
                return;
            }

            // The target group is found by its title, so titles must match the ones used in
            // UpdateContactGroups.
            string groupTitle = contact.Model.IsFavourite ? AppResources.LabelFavorites : AppResources.LabelContactGroupHeaderAll;

            var group = this.ContactGroups.FirstOrDefault(g => g.Title == groupTitle);
            if (group == null)
            {
                // A missing group is created holding just this item; favourites go to index 0 and
                // others to the end, which keeps favourites first.
                var newGroup = new LabelGroup<ContactListViewItem>(groupTitle) { contact };

                if (contact.Model.IsFavourite)
                {
                    this.ContactGroups.Insert(0, newGroup);
                }
                else
                {
                    this.ContactGroups.Add(newGroup);
                }

                return;
            }

            // An item whose Id is already in the group is not added a second time.
            if (group.ToLookup(c => c.Model.Id).Contains(contact.Model.Id))
            {
                return;
            }

            // Linear scan for the first name that is not greater, ignoring case. Inserting "bob"
            // into [Ann, Cid] passes Ann (pos 1), stops at Cid, and inserts at 1.
            int pos = 0;
            while (pos < group.Count && string.Compare(contact.Model.Name, group[pos].Model.Name, StringComparison.OrdinalIgnoreCase) > 0)
            {
                pos++;
            }

            group.Insert(pos, contact);
        }

        /// <summary>
        /// Returns the removed item so the caller can reinsert it, or null when the contact is in
        /// no group.
        /// </summary>
        private ContactListViewItem RemoveContactFromGroup(Contact contact)
        {
            foreach (var g in this.ContactGroups)
            {
                // Items are matched by comparing their model with == against the given contact.
                var contactItem = g.FirstOrDefault(c => c.Model == contact);
                if (contactItem != null)
                {
                    // A group left empty is dropped so the favourites-first layout holds; the
                    // method returns straight after changing the collection, so enumeration never
                    // continues over a modified collection.
                    if (g.Remove(contactItem) && !g.Any())
                    {
                        this.ContactGroups.Remove(g);
                    }

                    return contactItem;
                }
            }

            return null;
        }
    }
}
