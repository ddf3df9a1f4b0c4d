using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs
{
    /// <summary>
    /// Point data received over a call's data channel, with the id of the user who sent it.
    /// </summary>
    public class DataChannelArgs : System.EventArgs
    {
        public DataChannelArgs(PointData pointData, Guid? userId)
        {
            PointData = pointData;
            UserId = userId;
        }

        public PointData PointData { get; }

        public Guid? UserId { get; }
    }
}
