/*
 * Shows a framed AR tracking hint whose text and images follow the bindable ArState value. Each
 * state change runs OnArStateChanged, which passes any pending dismiss token source to TryDispose
 * and then updates the visuals on the main thread. For Complete it also calls DismissIn, so the
 * frame hides itself 2000 ms later through a cancellation callback.
 */
using System.Threading;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Frame = Xamarin.Forms.Frame;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
    public partial class ArTrackingGuidanceView : Frame
    {
        /// <summary>
        /// Defaults to Initializing and binds two-way, so a change made in code or through a
        /// binding both run OnArStateChanged.
        /// </summary>
        public static readonly BindableProperty ArStateProperty =
            BindableProperty.Create("ArState", typeof(ArTrackingState), typeof(ArTrackingGuidanceView), ArTrackingState.Initializing,
                propertyChanged: OnArStateChanged, defaultBindingMode: BindingMode.TwoWay);

        private const int ArOverlayDismissDelay = 2000;

        private CancellationTokenSource dismissCts;

        private static void OnArStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var overlay = bindable as ArTrackingGuidanceView;
            if (overlay != null && newValue is ArTrackingState)
            {
                var trackingState = (ArTrackingState)newValue;
                // This runs before any new dismiss is scheduled, so a state that arrives during
                // the wait sends the old token source through TryDispose first.
                overlay.dismissCts.TryDispose();
                overlay.SetViewState(trackingState);

                if (trackingState == ArTrackingState.Complete)
                {
                    overlay.DismissIn(ArOverlayDismissDelay);
                }
            }
        }

        public ArTrackingState ArState
        {
            get { return (ArTrackingState)GetValue(ArStateProperty); }
            set { SetValue(ArStateProperty, value); }
        }

        public ArTrackingGuidanceView()
        {
            InitializeComponent();
        }

        private void SetViewState(ArTrackingState trackingState)
        {
            // Control updates are posted to the main thread, so this method can be called from a
            // non-UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                TrackingTextLabel.Text = trackingState == ArTrackingState.PoorConditions
                                             ? AppResources.ARInitializationPoorConditionsText
                                             : AppResources.ARInitializationText;
                // Example: PoorConditions shows the poor-conditions text with the tracking image,
                // Complete hides both and shows the completed image, and Unknown hides the whole
                // frame.
                TrackingTextLabel.IsVisible = TrackingImage.IsVisible = trackingState != ArTrackingState.Complete;
                TrackingCompletedImage.IsVisible = trackingState == ArTrackingState.Complete;
                IsVisible = trackingState != ArTrackingState.Unknown;
            });
        }

        private void DismissIn(int millisecondsDelay)
        {
            dismissCts.TryDispose();
            dismissCts = new CancellationTokenSource();
            // The cancellation works as a one-shot timer: once CancelAfter elapses, this callback
            // hides the frame.
            dismissCts.Token.Register(() =>
            {
                Device.BeginInvokeOnMainThread(() => { IsVisible = false; });
                dismissCts.TryDispose();
            });

            dismissCts.CancelAfter(millisecondsDelay);
        }
    }
}
