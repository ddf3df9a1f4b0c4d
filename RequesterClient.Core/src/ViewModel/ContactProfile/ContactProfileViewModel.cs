/*
 * Shows one contact's profile together with the incidents that contact takes part in, on top of
 * the shared incident-list base class. Initialize takes the contact as its navigation parameter,
 * fills the list from cached incidents and then refreshes from the server when a connection
 * exists. The base class fetches fresh incidents through RequestIncidents and filters them through
 * ShouldDisplayIncident. Toggling the favourite flag updates the server and then broadcasts a
 * ContactFavouriteChangedMessage, which the contact list handles to move the contact between its
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using TeleService.Shared.Types;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.ContactProfile
{
    public class ContactProfileViewModel : BaseIncidentListViewModel
    {
        private Contact contact;
        private UserType userType;

        public ContactProfileViewModel(
            INavigationServiceAsync navigationService,
            IDataManager manager,
            ILogger logger,
            IDialogService dialogService,
            IAccountManager accountManager,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IApiService apiService,
            IRealmManager realmManager,
            IMessenger messenger,
            IIncidentManager selectedIncidentManager)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, accountManager, apiService, realmManager, messenger, selectedIncidentManager)
        {
            // The details page receives the same contact instance this view holds.
            this.ContactDetailsCommand = new SafeCommandAsync(
                () => NavigationService.NavigateTo(NavigationTarget.ContactDetailsPage, this.contact));
            this.ChangeFavouriteCommand = new SafeCommandAsync(this.DoChangeFavourite);
            // Runs only while an account model exists and has at least one realm id, and the
            // creation page is handed the current contact.
            CreateIncidentCommand = new SafeCommandAsync(async () => await NavigationService.NavigateTo(NavigationTarget.IncidentCreationPage, this.Contact), () => AccountModel != null && AccountModel.RealmIds.Any());
        }

        public SafeCommandAsync ContactDetailsCommand { get; }

        public SafeCommandAsync ChangeFavouriteCommand { get; }

        public Contact Contact
        {
            get => this.contact;
            set => Set(ref this.contact, value);
        }

        public UserType UserType
        {
            get => this.userType;
            set => Set(ref this.userType, value);
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.ContactProfilePage;

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // Any parameter that is not a Contact leaves Contact null and stops here, so no
            // incidents are loaded for it.
            this.Contact = parameter as Contact;
            if (this.Contact == null)
            {
                return;
            }

            await TaskHelper.EnqueueOrRunTask(async () =>
            {
                // The previous contact's incidents are cleared first so they do not stay visible
                // while the new ones load.
                this.FilteredIncidentGroups = null;
                this.UserType = AccountManager.UserType;
                try
                {
                    IsLoading = true;
                    this.UpdateIncidents(await this.Manager.GetCachedContactIncidents(this.contact.Id), false);
                    if (this.Connectivity.IsConnected)
                    {
                        await this.DoRefresh();
                    }
                }
                catch (Exception e)
                {
                    // The catch swallows failures from both the cache read and the refresh, so the
                    // loading flag below is always reset.
                    HandleApiException(e);
                }
                IsLoading = false;
            });
        }

        public override async Task Resume(object parameter = null)
        {
            await base.Resume(parameter);
            // Compares by reference, so a different Contact object with the same Id still triggers
            // a full reload, while passing the same instance again keeps the current list.
            if (parameter is Contact newContact && !ReferenceEquals(Contact, newContact))
            {
                await Initialize(newContact);
            }
        }

        protected override bool ForceShowBackButtonWhenOpeningIncident { get; } = true;

        protected override bool ShouldDisplayIncident(Incident incident)
        {
            // An incident is shown only when this contact's Id appears in its participant list,
            // and incidents with no participant list are never shown.
            return this.Contact != null
                   && incident.ParticipantIds != null
                   && incident.ParticipantIds.Contains(this.Contact.Id);
        }

        protected override Task<IList<Incident>> RequestIncidents()
        {
            return this.RegisterTask(this.Manager.RequestContactIncidents(this.contact.Id, BackNavigationCancellationToken));
        }

        /// <summary>
        /// Flips the flag before the server call so the view updates at once; the catch flips it
        /// back, and the message is only sent once the server call succeeds.
        /// </summary>
        private async Task DoChangeFavourite()
        {
            try
            {
                this.contact.IsFavourite = !this.contact.IsFavourite;
                await this.RegisterTask(this.Manager.ChangeContactFavourite(this.contact, BackNavigationCancellationToken));
                MessengerInstance.Send(new ContactFavouriteChangedMessage(this.Contact));
            }
            catch (Exception ex)
            {
                this.contact.IsFavourite = !this.contact.IsFavourite;
                this.HandleApiException(ex);
            }
        }
    }
}
