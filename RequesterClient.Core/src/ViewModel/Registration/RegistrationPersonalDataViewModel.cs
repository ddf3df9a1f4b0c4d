/*
 * Collects personal data for registration and narrows a list of realms, each a brand and region
 * pair, down to one choice before moving on to the account data page. Initialize creates a fresh
 * AccountModel and passes the realm list from its parameter to InitWithRealms, which decides
 * whether a brand picker, a region picker or neither is offered. The brand and region commands
 * show action sheets and update SelectedBrand and SelectedRealm. Submit validates first and
 * navigates only when the validator returns an empty string, passing the account model and the
 * selected realm's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Registration;
using Remote.Sdk.Models;
using GalaSoft.MvvmLight.Messaging;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration
{
    public class RegistrationPersonalDataViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only by InitWithRealms; the brand and region commands read it.
        /// </summary>
        private List<RealmData> appRealms;
        private bool isRegionSelectionEnabled;
        private string validationResult;
        private RealmData selectedRealm;
        private AccountModel accountModel;
        private bool isBrandSelectionEnabled;
        private string selectedBrand;
        /// <summary>
        /// Distinct brand names, filled only when there is more than one realm.
        /// </summary>
        private List<string> brands;

        public override bool IsBackButtonVisible => true;

        public AccountModel AccountModel
        {
            get => accountModel;
            private set => Set(ref accountModel, value);
        }

        public string ValidationResult
        {
            get => validationResult;
            private set => Set(ref validationResult, value);
        }

        public bool IsRegionSelectionEnabled
        {
            get => isRegionSelectionEnabled;
            private set => Set(ref isRegionSelectionEnabled, value);
        }

        public bool IsBrandSelectionEnabled
        {
            get => isBrandSelectionEnabled;
            private set => Set(ref isBrandSelectionEnabled, value);
        }

        public RealmData SelectedRealm
        {
            get => selectedRealm;
            set => Set(ref selectedRealm, value);
        }

        public string SelectedBrand
        {
            get => selectedBrand;
            set => Set(ref selectedBrand, value);
        }

        public SafeCommandAsync SubmitCommand { get; }

        public SafeCommandAsync ChooseBrandCommand { get; }

        public SafeCommandAsync ChooseRegionCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.RegistrationPersonalDataPage;

        public RegistrationPersonalDataViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, null, connectivity, deviceManager, messenger)
        {
            this.SubmitCommand = new SafeCommandAsync(this.DoSubmitCommand);
            this.ChooseBrandCommand = new SafeCommandAsync(this.DoChooseBrandCommand);
            this.ChooseRegionCommand = new SafeCommandAsync(this.DoChooseRegionCommand);
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            this.AccountModel = new AccountModel();
            // A parameter that is not a List<RealmData> becomes null, and InitWithRealms then
            // leaves the pickers as they are.
            this.InitWithRealms(parameter as List<RealmData>);
        }

        internal override void Reset()
        {
            base.Reset();
            this.AccountModel = null;
            this.SelectedRealm = null;
            this.selectedBrand = null;
            this.ValidationResult = string.Empty;
            this.IsRegionSelectionEnabled = false;
            this.IsBrandSelectionEnabled = false;
        }

        /// <summary>
        /// Example: realms A/EU, A/US, B/EU give brands [A, B], so the brand picker is enabled.
        /// Realms A/EU and a/US give the single brand "A", which is preselected, and the region
        /// picker is enabled. A single realm is selected directly and the picker flags are not
        /// touched.
        /// </summary>
        protected void InitWithRealms(List<RealmData> realmsData)
        {
            if (realmsData == null)
            {
                return;
            }

            this.appRealms = realmsData;
            if (!this.appRealms.Any())
            {
                this.IsBrandSelectionEnabled = false;
                this.IsRegionSelectionEnabled = false;
            }
            else if (this.appRealms.Count == 1)
            {
                this.SelectedRealm = this.appRealms[0];
            }
            else
            {
                // The comparison ignores case, and Distinct keeps the first spelling it meets.
                this.brands = this.appRealms.Select(r => r.Brand).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
                if (this.brands.Count == 1)
                {
                    this.SelectedBrand = this.brands[0];
                    this.IsRegionSelectionEnabled = true;
                }
                else
                {
                    this.IsBrandSelectionEnabled = true;
                    this.IsRegionSelectionEnabled = false;
                }
            }
        }

        protected virtual async Task Submit(RegistrationPageParameter registrationPageParameter)
        {
            await this.NavigationService.NavigateTo(NavigationTarget.RegistrationAccountDataPage, registrationPageParameter);
        }

        private async Task DoChooseBrandCommand()
        {
            // Each brand is shown as its own label; a null answer means the sheet was dismissed
            // and the current selection stays.
            var actions = this.brands.ToDictionary(b => b, b => b);
            var brand = await this.DialogService.ShowActionSheet(actions);

            if (brand == null)
            {
                return;
            }

            // The realm is cleared before the brand changes so that a region of the previous brand
            // cannot remain selected.
            this.SelectedRealm = null;
            this.SelectedBrand = brand;

            // Example: brand A with realms A/EU and A/US turns on the region picker. A brand with
            // one realm is chosen automatically and the picker is turned off.
            if (this.appRealms.Count(r => r.Brand == brand) > 1)
            {
                this.IsRegionSelectionEnabled = true;
            }
            else
            {
                this.SelectedRealm = this.appRealms.FirstOrDefault(r => r.Brand == brand);
                this.IsRegionSelectionEnabled = false;
            }
        }

        private async Task DoChooseRegionCommand()
        {
            // Only regions of the chosen brand are listed, with a null region shown as an empty
            // label. Labels must be unique within a brand, because ToDictionary throws on a
            // repeated key.
            var actions = this.appRealms.Where(r => r.Brand == this.selectedBrand).ToDictionary(r => r.Region ?? "", r => r);
            var realm = await this.DialogService.ShowActionSheet(actions);
            // Null means the sheet was dismissed, so the previous realm is kept.
            if (realm != null)
            {
                this.SelectedRealm = realm;
            }
        }

        private async Task DoSubmitCommand()
        {
            // The validator is told whether any picker was offered, which it uses when checking
            // SelectedBrand and SelectedRegion; an empty result means the input is valid.
            this.ValidationResult = new RegistrationPersonalDataValidator(this.AccountModel, this.isRegionSelectionEnabled || this.isBrandSelectionEnabled)
            {
                SelectedBrand = this.SelectedBrand,
                SelectedRegion = this.SelectedRealm
            }.ValidateToString();
            if (!string.IsNullOrEmpty(this.ValidationResult))
            {
                return;
            }

            // The list stays empty when no realm is selected or its Id is null; otherwise it holds
            // exactly that one id.
            List<Guid> realmIds = new List<Guid>();
            if (this.SelectedRealm?.Id != null)
            {
                realmIds.Add(this.SelectedRealm.Id.Value);
            }

            await this.Submit(new RegistrationPageParameter(this.accountModel, realmIds));
        }
    }
}
