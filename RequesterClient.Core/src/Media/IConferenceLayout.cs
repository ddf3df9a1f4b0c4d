using SelmeVex.TeleService.RequesterClient.Core.Common;
using SkiaSharp;
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// AspectFit shows the whole video; AspectFill fills the view and crops.
    /// </summary>
    public enum VideoCropMode
    {
        AspectFit,
        AspectFill
    }

    /// <summary>
    /// Layout of the main and sub video views.
    /// </summary>
    public interface IConferenceLayout : IDisposable
    {
        /// <summary>
        /// Stream resolution of the stream shown in the main view
        /// </summary>
        Size MainViewStreamResolution { get; }

        /// <summary>
        /// Actual pixel size of the main view (as large as can be - including cropped)
        /// </summary>
        SKRectI MainViewSizeUncut { get; }

        /// <summary>
        /// Stream resolution of the stream shown in the sub view
        /// </summary>
        Size SubViewStreamResolution { get; }

        /// <summary>
        /// Actual pixel size of the sub view (as large as can be - including cropped)
        /// </summary>
        SKRectI SubViewSizeUncut { get; }

        /// <summary>
        /// A default size leaves that resolution unset.
        /// </summary>
        Task UpdateLayout(Size mainViewStreamResolution = default, Size subViewStreamResolution = default);

        Task SwapViews();

        /// <summary>
        /// Resets the layout to a 0x0 size.
        /// Required every time the layout is updated asynchronously and shortly (i.e. when no debounce is present).
        /// Not required when an update is debounced.
        /// </summary>
        Task CleanLayout();

        bool IsMainViewVisible { get; }

        Task SetIsMainViewVisible(bool isVisible);

        bool IsSubViewVisible { get; }

        Task SetIsSubViewVisible(bool isVisible);

        /// <summary>
        /// Places the platform view in the main view.
        /// </summary>
        Task SetMainView(object nativeView);

        event EventHandler AnnotationModeChanged;

        /// <summary>
        /// Changes the way in which the video is cropped to its view.
        /// </summary>
        VideoCropMode VideoCropMode { get; set; }

        /// <summary>
        /// Raised after the layout changed.
        /// </summary>
        event EventHandler<ConferenceLayoutUpdatedEventArgs> LayoutUpdated;
    }
}
