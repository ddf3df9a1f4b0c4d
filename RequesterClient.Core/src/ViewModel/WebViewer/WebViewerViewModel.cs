/*
 * Shows a titled piece of web content handed over through navigation. Initialize takes a
 * WebViewerParameter and publishes its title. It then uses the inline Content when that is
 * non-empty, and otherwise awaits the ContentLoader task. A failing loader is logged and leaves
 * Content unchanged. Reset clears both values so a reused instance holds no earlier content.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using Plugin.Connectivity.Abstractions;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.WebViewer
{
    public class WebViewerParameter
    {
        public string Title { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// This is a task, not a factory, so its work starts wherever the parameter is built. The
        /// view model only awaits it, and only when Content is null or empty.
        /// </summary>
        public Task<string> ContentLoader { get; set; }

        /// <summary>
        /// The text form names only the title and leaves out the content and the loader.
        /// </summary>
        public override string ToString()
        {
            return "Title: " + Title;
        }
    }

    public class WebViewerViewModel : BaseNotificationViewModel
    {
        protected override NavigationTarget NavigationTarget => NavigationTarget.WebViewerPage;

        public WebViewerViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger) : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger) { }

        public override bool IsBackButtonVisible => true;

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            // Any other parameter, including null, returns right after base initialization. Title
            // and Content keep their earlier values.
            if (!(parameter is WebViewerParameter param))
            {
                return;
            }
            Title = param.Title;
            RaisePropertyChanged(nameof(Title));

            if (!string.IsNullOrEmpty(param.Content))
            {
                Content = param.Content;
                RaisePropertyChanged(nameof(Content));
            }
            else if (param.ContentLoader != null)
            {
                try
                {
                    // Awaiting rethrows the loader's exception here, where the catch below logs
                    // it. If the task has already finished, the result comes back at once.
                    Content = await param.ContentLoader;
                    RaisePropertyChanged(nameof(Content));
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to load web view content", e);
                }
            }
        }

        /// <summary>
        /// Clears the values without raising change notifications for Title or Content.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            Title = null;
            Content = null;
        }

        public string Title { get; private set; }

        public string Content { get; private set; }
    }
}
