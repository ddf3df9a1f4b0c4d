/*
 * Entry step of registration by invite. Initialize checks for a free technician slot, then reads
 * the realm ids from the cached account model. With one realm it re-initialises the base with a
 * single RealmData holding that id; with several, it fetches region and brand for each and offers
 * them through InitWithRealms. Submit forwards the page parameter to the invite account-data page.
 * Errors during initialisation go to HandleApiException, and IsLoading is cleared when Initialize
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration
{
    public class RegistrationByInvitePersonalDataViewModel : RegistrationPersonalDataViewModel
    {
        private readonly IAccountManager accountManager;
        private readonly IRealmManager realmManager;
        private readonly IApiService apiService;

        public override bool IsBackButtonVisible => true;

        protected override NavigationTarget NavigationTarget => NavigationTarget.RegistrationByInvitePersonalDataPage;

        public RegistrationByInvitePersonalDataViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, IConnectivity connectivity,
            IDeviceManager deviceManager, IMessenger messenger, IAccountManager accountManager, IRealmManager realmManager, IApiService apiService)
            : base(manager, navigationService, logger, dialogService, connectivity, deviceManager, messenger)
        {
            this.accountManager = accountManager;
            this.realmManager = realmManager;
            this.apiService = apiService;
        }

        public override async Task Initialize(object parameter = null)
        {
            try
            {
                // Base Initialize runs first with the raw parameter; in the single-realm case it
                // is called a second time below with a realm list.
                await base.Initialize(parameter);

                // The slot check handles its own errors and may navigate back, but Initialize
                // still continues with the realm setup after it returns.
                await CheckForAvailableTechnicianSlot();

                var accountModel = await accountManager.GetCachedAccountModel();

                // The finally block clears IsLoading on every path, including the single-realm
                // return.
                IsLoading = true;

                var realmIds = accountModel.RealmIds.ToList();
                // An empty realm list raises ArgumentNullException, which the catch below passes
                // to HandleApiException.
                if (realmIds == null || realmIds.Count == 0)
                {
                    throw new ArgumentNullException("selectableRealms", "Default Realm have to be available!");
                }

                // A single realm needs no choice, so the base gets a list with just that id and no
                // region or brand.
                if (realmIds.Count == 1)
                {
                    await base.Initialize(
                        new List<RealmData> 
                        { 
                            new RealmData
                            {
                                Id = realmIds.FirstOrDefault(),
                            }
                        });
                    return;
                }

                // With several realms, each one is fetched so the user can choose by region and
                // brand.
                var selectableRealmsData = await GetSelectableRealmsData(realmIds);
                InitWithRealms(selectableRealmsData.ToList());
            }
            catch (Exception ex)
            {
                HandleApiException(ex);
            }
            finally
            {
                IsLoading = false;
            }
        }

        protected override async Task Submit(RegistrationPageParameter registrationPageParameter)
        {
            await NavigationService.NavigateTo(NavigationTarget.RegistrationByInviteAccountDataPage, registrationPageParameter);
        }

        private async Task<IEnumerable<RealmData>> GetSelectableRealmsData(IEnumerable<Guid> realmIds)
        {
            var realmsData = new List<RealmData>();

            // Realms are fetched one after another in the given order; one failed lookup throws
            // out of the whole method, and no realms are offered.
            foreach(var id in realmIds)
            {
                var realm = await RegisterTask(this.realmManager.GetRealmById(id, BackNavigationCancellationToken));

                realmsData.Add(new RealmData
                {
                    Id = realm.Id,
                    Region = realm.Region,
                    Brand = realm.Brand
                });
            }

            return realmsData;
        }

        private async Task CheckForAvailableTechnicianSlot()
        {
            try
            {
                var isSeatAvailable =
                    await RegisterTask(
                        this.apiService.HasAvailableTechnicianSlot(BackNavigationCancellationToken));

                // A free slot ends the check with no dialog and no navigation.
                if (isSeatAvailable)
                {
                    return;
                }

                await DialogService.ShowError(AppResources.RegistrationByInviteLicenseLimitReachedErrorMessage);
                // Leaves the page when no seat is free; exceptions from the check, dialog or
                // navigation are handled here and not rethrown.
                await NavigationService.GoBack();
            }
            catch (Exception ex)
            {
                HandleApiException(ex);
            }
        }
    }
}
