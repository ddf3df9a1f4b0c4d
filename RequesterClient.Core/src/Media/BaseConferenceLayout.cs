/*
 * Base for conference layouts that place a main and a sub video view on a platform-specific native
 * view type. Every layout change goes through a task queue: UpdateLayout records the main view's
 * rectangle and resolution, applies any non-zero new stream resolutions, and awaits the subclass's
 * CalculateLayout through the device manager's main-thread call. It then raises LayoutUpdated with
 * the before and after sizes. Subclasses supply the view handling and CalculateLayout, and may set
 * the uncut view rectangles.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public abstract class BaseConferenceLayout<TNativeView> : IConferenceLayout, IDisposable
        where TNativeView : class
    {
        private Size mainViewStreamResolution;
        private Size subViewStreamResolution;
        private VideoCropMode videoCropMode;
        private VideoSize videoSizeBeforeLayoutUpdate;
        protected IDeviceManager DeviceManager { get; }
        protected ILogger Logger { get; }

        /// <summary>
        /// Every layout update is enqueued here, and its LastTask is handed back when a refresh
        /// with no new resolutions arrives while work is still queued.
        /// </summary>
        private readonly TaskQueue updateLayoutQueue = new TaskQueue(null, true);

        protected BaseConferenceLayout(IDeviceManager deviceManager, ILogger logger)
        {
            // The tag is the runtime type name, so each concrete layout logs under its own class
            // name.
            Logger = logger.Tag(GetType().Name);
            DeviceManager = deviceManager;
        }

        public Task UpdateLayout(Size newMainViewStreamResolution = default, Size newSubViewStreamResolution = default)
        {
            // A request with both resolutions zero while any update is queued adds no new work and
            // returns the latest queued task instead.
            if (newMainViewStreamResolution.IsZero && newSubViewStreamResolution.IsZero && updateLayoutQueue.QueueHasAny)
            {
                return updateLayoutQueue.LastTask;
            }

            return updateLayoutQueue.Enqueue(async _ =>
            {
                // This is taken before the resolutions change, so the event's old size is the
                // geometry as it stood before this update.
                videoSizeBeforeLayoutUpdate = new VideoSize(MainViewSizeUncut, MainViewStreamResolution);

                // Zero means keep the current value, so the default arguments leave a resolution
                // unchanged.
                if (!newMainViewStreamResolution.IsZero)
                {
                    mainViewStreamResolution = newMainViewStreamResolution;
                }
                if (!newSubViewStreamResolution.IsZero)
                {
                    subViewStreamResolution = newSubViewStreamResolution;
                }

                // Awaiting the main-thread call means LayoutUpdated fires only after
                // CalculateLayout has finished.
                await DeviceManager.InvokeOnMainThreadAsync(CalculateLayout);

                LayoutUpdated?.Invoke(this, new ConferenceLayoutUpdatedEventArgs(videoSizeBeforeLayoutUpdate, new VideoSize(MainViewSizeUncut, MainViewStreamResolution)));
            }, 30000, default(CancellationToken), "UpdateLayout");
        }

        public abstract Task SwapViews();
        public abstract Task CleanLayout();
        public abstract bool IsMainViewVisible { get; }
        public abstract Task SetIsMainViewVisible(bool isVisible);
        public abstract bool IsSubViewVisible { get; }
        public abstract Task SetIsSubViewVisible(bool isVisible);

        public virtual VideoCropMode VideoCropMode
        {
            get => videoCropMode;
            set
            {
                videoCropMode = value;
                // The setter queues a layout pass with no new resolutions and does not await it,
                // so it can fold into an update already queued.
                UpdateLayout();
            }
        }

        protected abstract Task SetMainView(TNativeView nativeView);
        protected abstract void CalculateLayout();

        /// <summary>
        /// Until a non-zero resolution is applied, Size.Default is reported in place of Size.Zero.
        /// </summary>
        public Size MainViewStreamResolution => mainViewStreamResolution.Equals(Size.Zero) ? Size.Default : mainViewStreamResolution;
        public Size SubViewStreamResolution => subViewStreamResolution.Equals(Size.Zero) ? Size.Default : subViewStreamResolution;
        public SKRectI MainViewSizeUncut { get; protected set; }
        public SKRectI SubViewSizeUncut { get; protected set; }

        public event EventHandler AnnotationModeChanged;
        public event EventHandler<ConferenceLayoutUpdatedEventArgs> LayoutUpdated;

        public virtual void Dispose()
        {
            // Only AnnotationModeChanged subscribers are dropped here.
            AnnotationModeChanged = null;
        }

        /// <summary>
        /// Because of the as cast, an argument of any other type reaches the typed overload as
        /// null.
        /// </summary>
        public Task SetMainView(object nativeView) => SetMainView(nativeView as TNativeView);

        protected void OnAnnotationModeChanged() => AnnotationModeChanged?.Invoke(this, EventArgs.Empty);
    }
}
