/*
 * AR media and utilities that do nothing: AR reports as unsupported and inactive, enabling it
 * yields false, and tracking calls are ignored. The class never raises its events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Common.Ar;
using SkiaSharp;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public class EmptyArMedia : IArMedia, IArUtils
    {
        // IArMedia
        public bool IsArSupported => false;
        public bool IsArModeActive => false;

        public Task<bool> SetArMode(bool active)
        {
            return Task.FromResult(false);
        }

        public Task ResetAr()
        {
            // The Task<bool> is returned as a plain Task, so callers never see its false result.
            return Task.FromResult(false);
        }

        // IArUtils
        public void TrackTouchPoint(long id, float x, float y, SKColor color)
        {

        }

        /// <summary>
        /// Returns -1 because no anchor is ever tracked.
        /// </summary>
        public long StopTrackingLastAnchor() => -1;

        public void StopTrackingAllAnchors()
        {

        }

        /// <summary>
        /// This is never assigned, so it is always 0.
        /// </summary>
        public int TrackedAnchorCount { get; }

        public event EventHandler<List<ArAnchor>> ArTrackablesUpdated;
        public event EventHandler<ArTrackingState> ArTrackingStateChanged;
    }
}
