/*
 * Lists server methods on the call hub, each taking a call channel string except GetIceServers.
 * StartCall reports whether the call started and with which participants.
 */
using System;
using System.Threading.Tasks;

using TeleService.Shared.Hubs.Models;
using TeleService.Shared.ApiModel.Ice;

namespace TeleService.Shared.Hubs
{
    public interface ICallHub
    {
        Task HandoverCallModerator(string callChannel, Guid newModeratorId);
        Task<bool> IsCallOngoing(string callChannel);
        Task<bool> CanAcceptCall(string callChannel);
        Task<StartCallResult> StartCall(string callChannel);
        Task<bool> DeclineCall(string callChannel);
        Task<IceServers> GetIceServers(string parameter);
    }
}
