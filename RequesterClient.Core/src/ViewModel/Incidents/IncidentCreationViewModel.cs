/*
 * Collects a title and a realm for a new incident, optionally tied to a contact passed in on
 * navigation, and creates it on the server. Initialize fills the list of selectable realm ids,
 * either from the cached account or from the realms the contact shares with the user, and
 * preselects the realm when there is exactly one. When there are several, SelectRealmCommand lets
 * the user pick one from an action sheet. CreateIncidentCommand validates the input, calls the
 * data manager, broadcasts an IncidentCreatedMessage and then navigates to the incident page.
 * Reset clears the entered values when the screen is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.Realm;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Incident;
using GalaSoft.MvvmLight.Messaging;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public class IncidentCreationViewModel : BaseNotificationViewModel
    {
        private readonly IRealmManager realmManager;
        private readonly IAccountManager accountManager;

        private string incidentTitle;
        private Realm selectedRealm;
        /// <summary>
        /// Realm ids the user may choose from. Initialize sets this list and Reset leaves it alone,
        /// so DoSelectRealm depends on Initialize having run first.
        /// </summary>
        private IList<Guid> selectableRealms;
        private Contact contact;
        private string validationResult;

        public string ValidationResult
        {
            get => validationResult;

            private set => Set(ref validationResult, value);
        }

        public string IncidentTitle
        {
            get => incidentTitle;

            set
            {
                // Set returns true only when the value actually changed, so the command's
                // can-execute state is re-queried only on real edits.
                if (Set(ref incidentTitle, value))
                {
                    CreateIncidentCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public Realm SelectedRealm
        {
            get => selectedRealm;
            set
            {
                if (Set(ref selectedRealm, value))
                {
                    CreateIncidentCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// With no list loaded, null &gt; 1 evaluates to false. With one realm the picker is hidden
        /// because that realm is preselected; with two or more it is shown.
        /// </summary>
        public bool IsRealmSelectionVisible => selectableRealms?.Count > 1;

        /// <summary>
        /// Command is moved form the view to the VM because the creation process starts here.
        /// </summary>
        public SafeCommandAsync CreateIncidentCommand { get; protected set; }
        
        /// <summary>
        /// Command is moved form the view to the VM because the realm id can change after selecting a new contact.
        /// </summary>
        public SafeCommandAsync SelectRealmCommand { get; private set; }
        protected override NavigationTarget NavigationTarget => NavigationTarget.IncidentCreationPage;
        
        public IncidentCreationViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager,
            IMessenger messenger, IRealmManager realmManager, IAccountManager accountManager)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager,
                messenger)
        {
            this.realmManager = realmManager;
            this.accountManager = accountManager;
            // Creation is enabled only while the device reports a connection. The title and realm
            // setters call RaiseCanExecuteChanged so the view re-reads this condition.
            CreateIncidentCommand = new SafeCommandAsync(DoCreateIncident, () => Connectivity.IsConnected);
            SelectRealmCommand = new SafeCommandAsync(DoSelectRealm);
        }

        /// <summary>
        /// Loads the suitable realms for the incident creation with the selected contact. If there is none with a shared realm, the default realms are displayed.
        /// </summary>
        /// <param name="parameter">Selected contact for which the incident is to be created.</param>
        /// <returns></returns>
        public override async Task Initialize(object parameter = null)
        {
            try
            {
                await base.Initialize(parameter);
                var cachedAccountModel = await accountManager.GetCachedAccountModel();
                IsLoading = true;
                contact = parameter as Contact;
                // Without a contact, every realm of the account is offered; with a contact, only
                // the realms it shares with the user.
                selectableRealms = contact == null
                    ? cachedAccountModel.RealmIds.ToList()
                    : await realmManager.GetSharedRealmIdsForContact(contact);
                if (selectableRealms == null || selectableRealms.Count == 0)
                {
                    // A missing or empty list becomes an exception, so the catch below reports it
                    // through HandleApiException and the finally block still clears IsLoading.
                    throw new ArgumentNullException(nameof(selectableRealms), "Default Realm needs to be available!");
                }
                // One id gives a Realm that carries only that Id. Two or more ids leave the
                // selection null, so the user must pick one before DoCreateIncident will proceed.
                SelectedRealm = selectableRealms.Count == 1
                    ? new Realm {Id = selectableRealms.FirstOrDefault()}
                    : null;
                // IsRealmSelectionVisible is computed from the field, so its change has to be
                // announced by hand after the list is replaced.
                RaisePropertyChanged(nameof(IsRealmSelectionVisible));
            }
            catch (Exception ex)
            {
                HandleApiException(ex, nameof(Initialize));
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Resets the view model when leaving the screen.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            IncidentTitle = string.Empty;
            SelectedRealm = null;
            ValidationResult = string.Empty;
        }

        private async Task DoSelectRealm()
        {
            try
            {
                await accountManager.GetCachedAccountModel();
                var realmSheet = await realmManager.GetSelectionSheetForRealmIds(selectableRealms);
                var selectedRealm = await DialogService.ShowActionSheet(realmSheet);
                // A dismissed sheet yields null, which clears any earlier selection;
                // DoCreateIncident then stops at its realm check.
                SelectedRealm = selectedRealm?.Element;
            }
            catch (Exception ex)
            {
                HandleApiException(ex, nameof(DoSelectRealm));
            }
        }

        private async Task DoCreateIncident()
        {
            try
            {
                ValidationResult = new CreateIncidentValidator(this).ValidateToString();
                // Non-empty validation text means the input was rejected. The text stays in
                // ValidationResult for the view, and nothing is sent.
                if (!string.IsNullOrEmpty(validationResult))
                {
                    return;
                }

                // Covers the case of several realms where the user has not picked one yet; it
                // returns without any message.
                if (selectedRealm == null)
                {
                    return;
                }

                IsLoading = true;

                // contact?.Id passes null when no contact was given. The call uses the
                // back-navigation token, so leaving the page can cancel it.
                var incident = await RegisterTask(Manager.CreateIncident(contact?.Id, selectedRealm.Id, incidentTitle,
                    BackNavigationCancellationToken));
                if (incident == null)
                {
                    return;
                }

                // The message is sent before navigating, so listeners learn about the new incident
                // even if the navigation throws.
                MessengerInstance.Send(new IncidentCreatedMessage(incident));
                await NavigationService.NavigateTo(NavigationTarget.IncidentPage,
                    new IncidentPageParameter(incident, false));
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(DoCreateIncident));
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
