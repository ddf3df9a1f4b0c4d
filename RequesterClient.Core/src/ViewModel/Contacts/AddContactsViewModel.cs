/*
 * Turns a paged profile search into contact rows and lets the user add a profile as a contact.
 * ProgressSearchResult appends rows for profiles that are not yet listed, and checks the cached
 * contacts to mark profiles that are already contacts. AddToProfiles runs the add itself. When the
 * feature config enables incident creation, it first asks for a shared realm. It then calls the
 * API, caches the contact, broadcasts a ContactAddedMessage and shows a success dialog. Selecting
 * a row opens contact details when the account holds the matching permission, and then clears the
 * selection.
 */
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Realm;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile;
using TeleService.Shared.ApiModel;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts
{
    public class AddContactsViewModel : BaseAddProfilesViewModel
    {
        private readonly IAccountManager accountManager;
        private readonly IApiService     apiService;
        private readonly IFeatureConfigService featureConfigService;
        private readonly IRealmManager   realmManager;

        private ContactListViewItem selectedContact;
        public override ContactListViewItem SelectedContact
        {
            get { return selectedContact; }
            set
            {
                // Set returns true only when the value actually changes. The permission needed
                // depends on the row: a row with its submenu visible needs ContactDetailsList, and
                // a row without it needs ContactDetailsCreateUser.
                if (Set(ref selectedContact, value) && selectedContact != null && ((selectedContact.IsSubmenuVisible && accountManager.HasPermission(global::TeleService.Shared.Permissions.Permission.ContactDetailsList))
                    || (!selectedContact.IsSubmenuVisible && accountManager.HasPermission(global::TeleService.Shared.Permissions.Permission.ContactDetailsCreateUser))))
                {
                    OpenContactDetailsCommand.Execute(selectedContact.Model);
                    // Clearing the selection lets the same row be tapped again. The nested setter
                    // call does not reopen anything, because the null check stops it.
                    SelectedContact = null;
                }
            }
        }

        public SafeCommandAsync<Model.Contacts.Contact> OpenContactDetailsCommand { get; }

        public SafeCommandAsync CreateUserCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.AddContactsPage;

        public AddContactsViewModel(IDataManager manager, INavigationServiceAsync navigationService,
                                    ILogger logger, IDialogService dialogService, IDeviceManager deviceManager,
                                    INotificationManager notificationManager, IConnectivity connectivity, IApiService apiService,
                                    IAccountManager accountManager, IFeatureConfigService featureConfigService, IRealmManager realmManager, 
                                    IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, apiService, deviceManager, notificationManager,
                connectivity, messenger)
        {
            this.accountManager              = accountManager;
            this.apiService                  = apiService;
            this.featureConfigService        = featureConfigService;
            this.realmManager                = realmManager;

            // The contact model is the navigation parameter, which
            // ContactDetailsViewModel.Initialize reads as a Contact.
            OpenContactDetailsCommand = new SafeCommandAsync<Model.Contacts.Contact>(contact => NavigationService.NavigateTo(NavigationTarget.ContactDetailsPage, contact));

            // Navigates with no parameter.
            CreateUserCommand         = new SafeCommandAsync(() => NavigationService.NavigateTo(NavigationTarget.RegistrationByInvitePersonalDataPage, null));
        }

        protected override async Task ProgressSearchResult(PagedModel<UserProfile> profiles)
        {
                // Lookups keyed by Id give quick membership tests inside the loop. The first one
                // skips profiles that are already shown, so repeated or overlapping pages add no
                // duplicate rows.
                var currentContactLookup = Contacts.ToLookup(contact => contact.Model.Id);
                var allContactLookup = (await Manager.GetCachedContacts()).ToLookup(contact => contact.Id);

                foreach (var profile in profiles.PageList)
                {
                    if (!currentContactLookup.Contains(profile.Id))
                    {
                        var isContactAlreadyAdded = allContactLookup.Contains(profile.Id);

                        // The last argument is the negation of isContactAlreadyAdded, so a profile
                        // found in the cached contacts gets false.
                        Contacts.Add(new ContactListViewItem(new Model.Contacts.Contact(profile), null, AddContactCommand, !isContactAlreadyAdded));
                    }
                }
        }

        protected override async Task AddToProfiles(ContactListViewItem contact)
        {
                // Rows whose submenu is hidden, or whose model has an empty Id, are ignored before
                // any loading state is set.
                if (!contact.IsSubmenuVisible || contact.Model.Id == Guid.Empty)
                {
                    return;
                }

                try
                {
                    IsLoading = true;

                    // realmId stays null when the feature is off, so AddContact is called without
                    // a realm.
                    Guid? realmId = null;
                    if (featureConfigService.FeatureConfig.CreateIncidentOnContactAdd)
                    {
                        // Select realm
                        realmId = await SelectRealmId(contact.Model);
                        // An empty realm id means no realm was chosen; the add is abandoned and the
                        // spinner cleared before returning.
                        if (!realmId.HasValue || realmId.Value == Guid.Empty)
                        {
                            IsLoading = false;
                            return; // Cancelled
                        }
                    }
                    // A null result counts as no success: the row stays unchanged and no dialog is
                    // shown.
                    var data = await RegisterTask(apiService.AddContact(contact.Model.Id, realmId, BackNavigationCancellationToken));
                    if (data != null)
                    {
                        // Hiding the submenu makes any later AddToProfiles call for this row
                        // return at the first check. It also changes which permission
                        // SelectedContact checks for this row.
                        contact.IsSubmenuVisible = false;
                        await Manager.CacheContact(contact.Model);
                        MessengerInstance.Send(new ContactAddedMessage(contact.Model));
                        await DialogService.ShowSingleButtonDialog(AppResources.AddedContactSuccess, AppResources.SuccessPopupTitle);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in realm selection, the API call, caching or messaging is logged
                    // here and shown as one generic failure dialog. The finally block clears
                    // IsLoading on every exit path.
                    Logger.Error("Failed to add contact", e);
                    await DialogService.ShowError(AppResources.AddedContactFailed);
                }
                finally
                {
                    IsLoading = false;
                }
        }

        /// <summary>
        /// Returns Guid.Empty when there is no shared realm or nothing was picked, never null; the
        /// caller treats an empty id as cancelled.
        /// </summary>
        private async Task<Guid> SelectRealmId(Model.Contacts.Contact contact)
        {
            // A null or empty list of shared realms yields Guid.Empty without showing any UI.
            var realmIds = await realmManager.GetSharedRealmIdsForContact(contact);
            if(realmIds == null || realmIds.Count == 0)
            {
                return Guid.Empty;// No shared realms
            }
            var realmSelectionSheet = await realmManager.GetSelectionSheetForRealmIds(realmIds);
            // With two or more options, an action sheet asks the user, and dismissing it without
            // choosing yields Guid.Empty. Otherwise the first entry's id is returned without
            // asking.
            if (realmSelectionSheet.Count >= 2)
            {
                // Select realm
                var realm = (await DialogService.ShowActionSheet(realmSelectionSheet)).Element;
                return realm?.Id ?? Guid.Empty;
            }
            else
            {
                // Single realm. Just return it
                return realmSelectionSheet.FirstOrDefault().Value.Element?.Id ?? Guid.Empty;
            }
        }
    }
}
