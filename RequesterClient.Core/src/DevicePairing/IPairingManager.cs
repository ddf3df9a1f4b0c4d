/*
 * Declares pairing with a remote device by id and unpairing it. It exposes this and the paired
 * device's ids and the current DevicePairingState, and raises PairStatusChanged with the new
 * state.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Enums;

namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing
{
    public interface IPairingManager
    {
        DevicePairingState State { get; }
        event EventHandler<DevicePairingState> PairStatusChanged;

        Task Pair(string remoteDeviceId);
        Task Unpair();

        string DeviceId { get; }
        string PairedDeviceId { get; }
        void Reconnect();
    }
}
