/*
 * Holds a call's length in seconds, a caller Guid and participant Guids.
 */
using System;

namespace TeleService.Shared.ApiModel.Call
{
    public class CallSummary
    {
        public int DurationInSeconds { get; set; }

        public Guid Caller { get; set; }

        public Guid[] Participants { get; set; }
    }
}
