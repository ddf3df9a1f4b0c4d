/*
 * Result of StartCall: a started flag and participant Guids.
 */
using System;

namespace TeleService.Shared.Hubs.Models
{
    public class StartCallResult
    {
        public bool IsCallStarted { get; set; }

        public Guid[] Participants { get; set; }
    }
}
