using SelmeVex.TeleService.RequesterClient.Core.Common;
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// One video stream with its view, size and alive state; dispose it when done.
    /// </summary>
    public interface IStreamMedia : IDisposable
    {
        Task<Frame> CaptureFrame();

        /// <summary>
        /// Scale between stream size and view size.
        /// </summary>
        double ScalingFactor { get; }

        Size LastKnownStreamSize { get; }

        bool IsAlive { get; }

        event EventHandler<Size> StreamSizeChanged;

        /// <summary>
        /// Will be null until the StreamSizeChanged event is fired. This is the case even though
        /// the <see cref="IStreamMedia"/> is fully initialized
        /// </summary>
        object GetNativeView();

        event EventHandler<bool> IsAliveChanged;
    }
}
