/*
 * Places a main and a secondary video view inside a ConferenceLayout container. The main view is
 * fitted or filled to the whole container according to VideoCropMode and centered. The sub view is
 * fitted into a 120×80 box 8 units from the top-right corner. SetLayoutContainer moves views out
 * of any previous container, subscribes to the new container's LayoutChanged and SizeChanged
 * events and adds the views. After that, view swaps, visibility changes and size changes end in
 * UpdateLayout. CalculateLayout then sets AbsoluteLayout bounds, fixes the z-order and records the
 * unclipped rectangles in MainViewSizeUncut and SubViewSizeUncut.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Rectangle = Xamarin.Forms.Rectangle;

namespace SelmeVex.TeleService.RequesterClient.Forms.ConferenceMedia {
    public class FormsConferenceLayout : BaseConferenceLayout<View> {
        /// <summary>
        /// Backing field for SubView; SwapViews writes it directly so both views stay in
        /// Container.Children and only their bounds change.
        /// </summary>
        private View subView;

        public FormsConferenceLayout(IDeviceManager deviceManager, ILogger logger) : base(deviceManager, logger) {
        }

        /// <summary>
        /// Returning early for the same container keeps handlers from being subscribed twice and
        /// children from being added again.
        /// </summary>
        public async Task SetLayoutContainer(ConferenceLayout layoutContainer) {
            if (Container == layoutContainer) return;

            await DeviceManager.InvokeOnMainThreadAsync(() => DoSetLayoutContainer(layoutContainer));
        }

        private async Task DoSetLayoutContainer(ConferenceLayout layoutContainer) {
            // Views are removed from the old container first, so neither view is left as a child
            // of two layouts.
            if (Container != null) await CleanLayout();

            if (layoutContainer == null) {
                if (Container == null) return;

                // Unsubscribing stops size changes of the detached container from triggering
                // layout passes here.
                Container.LayoutChanged -= ContainerLayoutChanged;
                Container.SizeChanged -= ContainerLayoutChanged;
                Container = null;
                return;
            }

            Container = layoutContainer;
            // Both events go to one handler, so either a layout pass or a resize recalculates the
            // rectangles.
            Container.LayoutChanged += ContainerLayoutChanged;
            Container.SizeChanged += ContainerLayoutChanged;

            // The main view is added before the sub view, so the sub view starts above it in child
            // order.
            if (MainView != null) Container.Children.Add(MainView);

            if (SubView != null) Container.Children.Add(SubView);

            await UpdateLayout();
        }

        public ConferenceLayout Container { get; private set; }

        public View MainView { get; private set; }

        public View SubView {
            get => subView;
            set {
                if (subView == value) return;
                // Runs on the main thread: removes the old sub view only if it is a child, stores
                // the new one, adds it when a container exists and relayouts.
                DeviceManager.InvokeOnMainThread(() => {
                    if (Container != null &&
                        subView != null &&
                        Container.Children.Contains(subView))
                        Container.Children.Remove(subView);

                    subView = value;

                    if (subView != null) Container?.Children.Add(subView);

                    UpdateLayout();
                });
            }
        }

        /// <summary>
        /// Swaps the references only, e.g. main A and sub B become main B and sub A; the next
        /// layout pass gives B the large bounds and A the corner box.
        /// </summary>
        public override async Task SwapViews() {
            var oldMainView = MainView;
            MainView = subView;
            subView = oldMainView;

            if (Container != null) {
                await UpdateLayout();
                await DeviceManager.InvokeOnMainThreadAsync(OnAnnotationModeChanged);
            }
        }

        /// <summary>
        /// Detaches both views but keeps the MainView and SubView references, so
        /// DoSetLayoutContainer can add them to the next container.
        /// </summary>
        public override Task CleanLayout() {
            if (Container == null) return Task.CompletedTask;

            if (MainView != null && Container.Children.Contains(MainView)) Container.Children.Remove(MainView);

            if (SubView != null && Container.Children.Contains(SubView)) Container.Children.Remove(SubView);

            return UpdateLayout();
        }

        public override bool IsMainViewVisible => MainView?.IsVisible == true;

        public override Task SetIsMainViewVisible(bool isVisible) {
            return DeviceManager.InvokeOnMainThreadAsync(async () => {
                // Does nothing when there is no main view or it is already in the requested state,
                // so the annotation mode isn't notified for a no-op.
                if (MainView == null || MainView.IsVisible == isVisible)
                    return;

                MainView.IsVisible = isVisible;
                OnAnnotationModeChanged();

                await UpdateLayout();
            });
        }

        public override bool IsSubViewVisible => SubView?.IsVisible == true;

        public override Task SetIsSubViewVisible(bool isVisible) {
            return DeviceManager.InvokeOnMainThreadAsync(async () => {
                // Unlike the main view, this sets visibility and relayouts even when the value is
                // unchanged, and it does not raise OnAnnotationModeChanged.
                if (SubView == null)
                    return;

                SubView.IsVisible = isVisible;

                await UpdateLayout();
            });
        }

        public override async void Dispose() {
            base.Dispose();

            // Children are cleared before SetMainView(null) and the SubView setter run their own
            // removal steps.
            Container?.Children.Clear();

            await SetMainView(null);

            SubView = null;
            Container = null;
        }

        /// <summary>
        ///     Should be called in the Xamarin.Forms UI Thread to avoid crashes.
        /// </summary>
        protected override void CalculateLayout() {
            // Without a container there is no rendered size to lay out against.
            if (Container == null) return;

            try {
                // The rendered size is truncated to whole units because the rectangle helpers take
                // ints.
                var renderedWidth = (int)Container.Width;
                var renderedHeight = (int)Container.Height;

                var largeRect = CalculateLargeRectangle(MainViewStreamResolution.Width,
                    MainViewStreamResolution.Height,
                    renderedWidth,
                    renderedHeight);
                // The small rectangle is computed even when the sub view is hidden, so
                // SubViewSizeUncut is refreshed on every pass.
                var smallRect = CalculateSmallRectangle(SubViewStreamResolution.Width,
                    SubViewStreamResolution.Height,
                    renderedWidth,
                    renderedHeight);

                // Calculating layout
                if (MainView != null) AbsoluteLayout.SetLayoutBounds(MainView, largeRect);

                // Raising the annotation view first and then the sub view and click area keeps the
                // thumbnail and its tap target above the annotations.
                Container.RaiseChild(Container.ConferenceAnnotationView);

                if (IsSubViewVisible) {
                    AbsoluteLayout.SetLayoutBounds(SubView, smallRect);
                    // The click area gets the thumbnail's bounds and is raised last, so taps over
                    // the thumbnail reach it.
                    AbsoluteLayout.SetLayoutBounds(Container.ClickArea, smallRect);

                    Container.RaiseChild(SubView);
                    Container.RaiseChild(Container.ClickArea);
                } else {
                    // A zero-sized click area leaves no tap target where the hidden thumbnail was.
                    AbsoluteLayout.SetLayoutBounds(Container.ClickArea, Rectangle.Zero);
                }

                Container.ForceLayout();
            } catch (Exception ex) {
                // Only the message is logged; bounds set before the failure stay applied.
                Logger.Error(ex.Message);
            }
        }

        protected override async Task SetMainView(View view) {
            if (MainView == view) return;

            // Runs on the main thread: swaps the child, and LowerChild puts the new main view at
            // the bottom, behind the annotations and thumbnail.
            await DeviceManager.InvokeOnMainThreadAsync(() => {
                if (Container != null &&
                    MainView != null &&
                    Container.Children.Contains(MainView))
                    Container.Children.Remove(MainView);

                MainView = view;

                if (MainView != null) {
                    Container?.Children.Add(MainView);
                    Container?.LowerChild(MainView);
                }
            });

            await UpdateLayout();
        }

        private void ContainerLayoutChanged(object sender, EventArgs e) {
            // Event handlers return void, so the layout task is started without being awaited.
            UpdateLayout();
        }

        /// <summary>
        ///     Computes a <see cref="Xamarin.Forms.Rectangle" />, that fit in the specified outer rectangle while keeping the
        ///     original <see cref="Xamarin.Forms.Rectangle" /> ratio intact and adhering to the rules specified in
        ///     <see cref="VideoCropMode" />.
        /// </summary>
        private Rectangle GetSmallestVideoCropModeRectangle(int innerWidth,
            int innerHeight,
            int outerWidth,
            int outerHeight) {
            // Uses a box anchored at the origin, for the full-container case.
            return GetSmallestVideoCropModeRectangle(innerWidth, innerHeight, 0, 0, outerWidth, outerHeight);
        }

        private Rectangle GetSmallestVideoCropModeRectangle(int innerWidth,
            int innerHeight,
            int outerLeft,
            int outerTop,
            int outerWidth,
            int outerHeight) {
            // Example: a 640×480 stream in a 120×80 box becomes about 107×80 when fitted, or
            // 120×90 when filled, overflowing 5 above and below. Crop modes other than the two
            // listed fall back to fit.
            var inner = new SKSizeI(innerWidth, innerHeight);
            var outer = new SKRectI(outerLeft,
                outerTop,
                outerLeft + outerWidth,
                outerTop + outerHeight);

            switch (VideoCropMode) {
                case VideoCropMode.AspectFit: return outer.AspectFit(inner).ToFormsRect();
                case VideoCropMode.AspectFill: return outer.AspectFill(inner).ToFormsRect();
                default: return outer.AspectFit(inner).ToFormsRect();
            }
        }

        /// <summary>
        /// Keeps the size and replaces the position. Example: 1422×800 in a 1000×800 container
        /// gives x = (1000 − 1422) / 2 = −211.
        /// </summary>
        private Rectangle CenterFullScreenRectangle(Rectangle input, int screenWidth, int screenHeight) {
            return new Rectangle(
                (screenWidth - input.Width) / 2,
                (screenHeight - input.Height) / 2,
                input.Width,
                input.Height);
        }

        private Rectangle CalculateSmallRectangle(int streamWidth,
            int streamHeight,
            int renderedWidth,
            int renderedHeight) {
            // The box sits at x = renderedWidth − 128 and y = 8, for example 272 to 392 across a
            // 400-wide container.
            var width = 120;
            var height = 80;
            var rect = GetSmallestVideoCropModeRectangle(streamWidth,
                streamHeight,
                renderedWidth - width - 8,
                8,
                width,
                height);

            // Recorded before clipping, so with AspectFill it can reach outside the box.
            SubViewSizeUncut = new SKRectI((int)rect.X, (int)rect.Y, (int)(rect.X + rect.Width), (int)(rect.Y + rect.Height));

            // Clips the filled thumbnail to its box so it doesn't spill over the main view.
            rect = rect.Intersect(new Rectangle(renderedWidth - width -8, 8, width, height));

            return rect;
        }

        private Rectangle CalculateLargeRectangle(int streamWidth,
            int streamHeight,
            int renderedWidth,
            int renderedHeight) {
            var rect = GetSmallestVideoCropModeRectangle(streamWidth,
                streamHeight,
                renderedWidth,
                renderedHeight);

            // The fitted or filled size is centered in the whole container, with negative offsets
            // when AspectFill makes it larger.
            rect = CenterFullScreenRectangle(rect, renderedWidth, renderedHeight);
            MainViewSizeUncut = new SKRectI((int)rect.X, (int)rect.Y, (int)(rect.X + rect.Width), (int) (rect.Y + rect.Height));
            // Clips the main view to the container; the overflow stays visible only in
            // MainViewSizeUncut.
            rect = rect.Intersect(new Rectangle(0, 0, renderedWidth, renderedHeight));

            return rect;
        }
    }
}
