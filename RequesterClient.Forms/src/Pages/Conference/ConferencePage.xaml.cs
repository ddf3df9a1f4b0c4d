/*
 * Attaches the shared conference layout to this page's container when the page appears and
 * detaches it when the page disappears. While the page is visible, it also routes the view model's
 * four canvas-change events to the annotation view. OnAppearing and OnDisappearing mirror each
 * other, adding and then removing the same handlers. If attaching or cleaning the layout throws,
 * an error dialog is shown and the hang-up command runs. The snapshot handler only plays a brief
 * flash.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using GalaSoft.MvvmLight.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Messages;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
    public partial class ConferencePage : BasePage
    {
        /// <summary>
        /// Reassigned on every appearance from the IoC container. It stays null when the registered
        /// IConferenceLayout is not a FormsConferenceLayout, which skips both attaching and
        /// detaching.
        /// </summary>
        private ConferenceMedia.FormsConferenceLayout conferenceLayout;
        
        public ConferencePage()
        {
            InitializeComponent();

            BindableLayout.SetItemTemplate(RemotePeerList, CreateRemotePeerTemplate());
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so leaving the page has to go
            // through the view model, such as hanging up.
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            var vm = BindingContext as ConferenceViewModel;
            
            conferenceLayout = SimpleIoc.Default.GetInstance<IConferenceLayout>() as ConferenceMedia.FormsConferenceLayout;
            if (conferenceLayout != null)
            {
                try
                {
                    await conferenceLayout.SetLayoutContainer(ConferenceLayoutContainer);
                }
                catch (Exception)
                {
                    await SimpleIoc.Default.GetInstance<IDialogService>()
                        .ShowError(AppResources.UnknownConferenceErrorMessage);

                    // The hang-up is skipped silently when the binding context is not a
                    // ConferenceViewModel.
                    vm?.HangUpSelected.Execute(null);
                }
            }

            // The layout may already be attached at this point; only the event wiring below needs
            // a view model.
            if (vm == null)
            {
                return;
            }

            vm.BackgroundCanvasChanged +=
                    ConferenceLayoutContainer.ConferenceAnnotationView.RefreshBackgroundCanvas;
            vm.AnnotationCanvasChanged +=
                ConferenceLayoutContainer.ConferenceAnnotationView.RefreshAnnotationCanvas;
            vm.PointerAnnotationCanvasChanged +=
                ConferenceLayoutContainer.ConferenceAnnotationView.RefreshPointerAnnotationsCanvas;
            vm.UICanvasChanged += ConferenceLayoutContainer.ConferenceAnnotationView.RefreshUICanvas;

            // Raising these notifications prompts bindings to re-read both notification commands
            // each time the page reappears.
            vm.RaisePropertyChanged(nameof(vm.ClickNotificationCommand));
            vm.RaisePropertyChanged(nameof(vm.CloseNotificationCommand));
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            var vm = BindingContext as ConferenceViewModel;

            if (conferenceLayout != null)
            {
                try
                {
                    // The layout is cleaned while its container is still set, and only then is the
                    // container cleared.
                    await conferenceLayout.CleanLayout();
                    await conferenceLayout.SetLayoutContainer(null);
                }
                catch (Exception)
                {
                    await SimpleIoc.Default.GetInstance<IDialogService>()
                        .ShowError(AppResources.UnknownConferenceErrorMessage);

                    vm?.HangUpSelected.Execute(null);
                }
            }

            if (vm == null)
            {
                return;
            }

            // Removing exactly the handlers added in OnAppearing prevents each handler from
            // running twice after the page reappears.
            vm.BackgroundCanvasChanged -=
                ConferenceLayoutContainer.ConferenceAnnotationView.RefreshBackgroundCanvas;
            vm.AnnotationCanvasChanged -= ConferenceLayoutContainer.ConferenceAnnotationView.RefreshAnnotationCanvas;
            vm.PointerAnnotationCanvasChanged -=
                ConferenceLayoutContainer.ConferenceAnnotationView.RefreshPointerAnnotationsCanvas;
            vm.UICanvasChanged -= ConferenceLayoutContainer.ConferenceAnnotationView.RefreshUICanvas;
        }

        private async void SnapshotOnClicked(object sender, EventArgs e)
        {
            SnapshotAnimation.IsVisible = true;
            // Fades in over 250 ms and back out over 250 ms, about half a second in all, then
            // hides the overlay again.
            await SnapshotAnimation.FadeTo(1, 250);
            await SnapshotAnimation.FadeTo(0, 250);
            SnapshotAnimation.IsVisible = false;
        }
    }
}
