/*
 * Shows one contact's details. The Contact passed as the navigation parameter is displayed
 * straight away, and when the device is online it is refreshed in place from the server profile.
 * Reset clears it so a later visit starts empty.
 */
using System;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts
{
    public class ContactDetailsViewModel : BaseNotificationViewModel
    {
        private readonly IApiService apiService;

        private Contact details;
        public Contact Details
        {
            get { return details; }
            set { Set(ref details, value); }
        }

        public override bool IsBackButtonVisible => true;

        protected override NavigationTarget NavigationTarget => NavigationTarget.ContactDetailsPage;

        public ContactDetailsViewModel(IDataManager manager, IApiService apiService, INavigationServiceAsync navigationService,
                                       ILogger logger, IDialogService dialogService, INotificationManager notificationManager,
                                       IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.apiService     = apiService;
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // A missing or non-Contact parameter leaves Details null and skips all loading.
            Details = parameter as Contact;
            if (Details == null)
            {
                return;
            }

            try
            {
                IsLoading = true;

                // When offline, no request is made and the contact that was passed in stays on
                // screen as it is.
                if(Connectivity.IsConnected)
                {
                    var profile = await RegisterTask(apiService.GetProfileById(Details.Id, BackNavigationCancellationToken));
                    // UpdateData runs on the same object the caller passed in, since Details holds
                    // that reference, so whoever still holds it sees the refreshed data.
                    Details.UpdateData(new Contact(profile));
                }

            }
            catch (Exception e)
            {
                // A failed profile fetch is handed to HandleApiException together with the method
                // name, and the data that was passed in stays displayed.
                HandleApiException(e, nameof(Initialize));
            }
            finally
            {
                IsLoading = false;
            }
        }

        internal override void Reset()
        {
            base.Reset();

            // Clearing Details stops an old contact from flashing when the page is reused.
            Details = null;
        }
    }
}
