/*
 * Event data pairing the call protocol version before and after a change, both fixed at
 * construction.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    public class CallVersionChangedEventArgs : EventArgs
    {
        public CallVersionChangedEventArgs(int previousVersion, int currentVersion)
        {
            this.PreviousVersion = previousVersion;
            this.CurrentVersion = currentVersion;
        }

        public int PreviousVersion { get; }

        public int CurrentVersion { get; }
    }
}
