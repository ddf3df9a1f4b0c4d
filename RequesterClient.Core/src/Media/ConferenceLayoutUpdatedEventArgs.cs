/*
 * Carries the main view's size before and after a layout update, the same old and new pair that
 * ConvertPathsToNewScreenCoordinates takes.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public class ConferenceLayoutUpdatedEventArgs : EventArgs
    {
        public VideoSize OldMainVideoSize { get; }
        public VideoSize NewMainVideoSize { get; }

        public ConferenceLayoutUpdatedEventArgs(VideoSize oldMainVideoSize, VideoSize newMainVideoSize)
        {
            OldMainVideoSize = oldMainVideoSize;
            NewMainVideoSize = newMainVideoSize;
        }
    }
}
