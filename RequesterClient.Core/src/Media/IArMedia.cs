using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// AR session control and annotation anchors.
    /// </summary>
    public interface IArMedia : IArUtils
    {
        bool IsArModeActive { get; }

        /// <summary>
        /// Activates or deactivates the ar mode.
        /// </summary>
        /// <param name="active"></param>
        Task<bool> SetArMode(bool active);

        /// <summary>
        /// Resets the ar manager and removes all anchors that have been set
        /// </summary>
        Task ResetAr();

        /// <summary>
        /// id names the anchor; x and y are the touch point.
        /// </summary>
        void TrackTouchPoint(long id, float x, float y, SKColor color);

        /// <summary>
        /// Returns the id of the anchor that stopped tracking.
        /// </summary>
        long StopTrackingLastAnchor();
        void StopTrackingAllAnchors();

        int TrackedAnchorCount { get; }

        /// <summary>
        /// Raised with the current anchors after they move.
        /// </summary>
        event EventHandler<List<ArAnchor>> ArTrackablesUpdated;

        event EventHandler<ArTrackingState> ArTrackingStateChanged;
    }
}
