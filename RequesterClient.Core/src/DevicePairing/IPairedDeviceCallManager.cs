/*
 * Declares calling from a paired device and sending it incident files, keyed by incident id.
 */
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing
{
    public interface IPairedDeviceCallManager
    {
        Task Call(long incidentId);
        Task AcceptCall();
        Task SendFile(long incidentId, Guid fileId, string fileName, DateTime createDate);
    }
}
