/*
 * Loads package names from the license loader once, sorts them and groups them under the
 * upper-cased first character for display. Picking a package fetches its license text and
 * navigates to the web viewer page with it. Selection is driven through a setter whose getter
 * always returns null, and IsLoading keeps license opens from overlapping.
 */
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Licenses;
using static SelmeVex.TeleService.RequesterClient.Core.Logger.LoggerExtensions;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.WebViewer;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings
{
    public class LicenseListViewModel : BaseNotificationViewModel
    {
        private readonly ILicenseLoader licenseLoader;

        public List<LabelGroup<string>> PackageGroups { get; private set; }

        public string SelectedPackage
        {
            // Returning null keeps the list free of a lasting selection, so picking the same
            // package again still reaches the setter.
            get => null;
            set
            {
                if (value != null)
                    OpenPackageLicense(value);

                // Raised so the bound view rereads the null value and drops its highlighted item.
                RaisePropertyChanged(nameof(SelectedPackage));
            }
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.LicenseListPage;

        public LicenseListViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, ILicenseLoader licenseLoader, IDeviceManager deviceManager, IMessenger messenger) : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.licenseLoader = licenseLoader;
        }

        public override async Task Initialize(object param = null)
        {
            await base.Initialize(param);

            try
            {
                // Groups loaded on an earlier visit are kept; an empty result is loaded again next
                // time.
                if (PackageGroups != null && PackageGroups.Any())
                    return;

                var packages = await this.licenseLoader.GetPackageNames();

                // For example, "zlib", "Newtonsoft" and "nunit" become group "N" with Newtonsoft
                // and nunit, and group "Z" with zlib. An empty name throws on s[0], and the catch
                // below logs it.
                PackageGroups = packages.OrderBy(n => n)
                                        .GroupBy(s => s[0].ToString().ToUpper())
                                        .Select(group => new LabelGroup<string>(group.Key, group))
                                        .ToList();

                RaisePropertyChanged(nameof(PackageGroups));
            }
            catch (Exception e)
            {
                Logger.Error("", e);
            }
        }

        internal async Task OpenPackageLicense(string packageName)
        {
            // Selections made while a license is still loading are ignored, so only one viewer
            // page opens.
            if (IsLoading)
                return;

            IsLoading = true;
            try
            {
                var license = await licenseLoader.GetLicense(packageName);
                await this.NavigationService.NavigateTo(NavigationTarget.WebViewerPage,
                                                        new WebViewerParameter { Title = packageName, Content = license });
            }
            catch (Exception e)
            {
                Logger.Error("", e);
            }
            finally
            {
                // Done in finally so a failed load still allows later selections.
                IsLoading = false;
            }
        }
    }
}
