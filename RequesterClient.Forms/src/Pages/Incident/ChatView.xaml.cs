/*
 * Chat panel that keeps the message list scrolled to the newest message when the bound incident
 * view model reports new messages, and loads older pages when the user scrolls to the top. Each
 * binding-context change moves the event subscription from the previous view model to the new one.
 * After an older page loads, the list is scrolled back to the item that was at the top before the
 * load. It also finds the enclosing page to read the iOS safe-area insets.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using GalaSoft.MvvmLight.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatView : ContentView
    {
        /// <summary>
        /// Cached view model that holds the subscription, so OnBindingContextChanged can undo it
        /// before replacing it.
        /// </summary>
        private IncidentViewModel viewModel;
        /// <summary>
        /// Enclosing page, found once by walking up Parent so that later calls skip the walk.
        /// </summary>
        private BasePage basePage;

        public ChatView()
        {
            InitializeComponent();
        }

        public Thickness GetSafeAreaInsets()
        {
            if (basePage != null)
            {
                return basePage.On<iOS>().SafeAreaInsets();
            }

            Element parent = Parent;
            // Walks up the tree until a BasePage ancestor is found; if there is none, an empty
            // Thickness with all sides zero is returned.
            while (basePage == null && parent != null)
            {
                basePage = parent as BasePage;
                if (basePage == null)
                {
                    parent = parent.Parent;
                    continue;
                }

                return basePage.On<iOS>().SafeAreaInsets();
            }

            return new Thickness();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Unsubscribing first stops a previously bound view model from still scrolling this
            // view.
            if (viewModel != null)
            {
                viewModel.NewMessagesReceived -= ViewModelOnNewMessagesReceived;
            }

            viewModel = BindingContext as IncidentViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.NewMessagesReceived += ViewModelOnNewMessagesReceived;
        }

        private void ViewModelOnNewMessagesReceived(object sender, EventArgs eventArgs)
        {
            ScrollListViewToBottom();
        }

        private void ScrollListViewToBottom()
        {
            MessageViewModel lastMessage = viewModel?.MessageManager.Messages?.LastOrDefault();
            if (lastMessage == null)
            {
                return;
            }

            MessagesListView.ScrollTo(lastMessage, ScrollToPosition.MakeVisible, animated: false);
        }

        private async void OnScrolledToTop(object sender, object item)
        {
            // Does nothing without a view model, while a load is running, or when no more pages
            // exist.
            if (viewModel == null || viewModel.IsLoading || !viewModel.CanLoadMore)
            {
                return;
            }

            try
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    MessageEntry.Unfocus();
                }

                // Remembers the first item and the first non-header message before loading, so the
                // view can return to them afterwards.
                MessageViewModel topHeader = viewModel.MessageManager.Messages.FirstOrDefault();
                MessageViewModel topMessage = viewModel.MessageManager.Messages
                    .FirstOrDefault(m => !(m is MessageHeaderViewModel));

                await Task.Delay(200);
                await viewModel.LoadNextMessagesPageCommand.ExecuteAsync();

                // The binding context can change during the awaits, leaving viewModel null.
                if (viewModel == null)
                {
                    return;
                }

                int headerIndex = topHeader != null ? viewModel.MessageManager.Messages.IndexOf(topHeader) : -1;
                int messageIndex = topMessage != null ? viewModel.MessageManager.Messages.IndexOf(topMessage) : -1;
                // If the old header sits directly above the old top message (for example header at
                // 20 and message at 21 after loading), the header is shown at the top; otherwise
                // the message is.
                MessagesListView.ScrollTo(messageIndex - headerIndex == 1 ? topHeader : topMessage, ScrollToPosition.Start, animated: false);
            }
            catch (Exception exception)
            {
                // Because the handler is async void, exceptions cannot reach a caller, so they are
                // logged here.
                SimpleIoc.Default.GetInstance<ILogger>().Tag(GetType().Name)
                    .Error("Failed to load top page", exception);
            }
        }
    }
}
