/*
 * Describes one signalling peer through its local and remote client ids and its bound records. The
 * constructor decodes UserId and InstanceId from those records once.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Conference
{
    public class SignallingPeer
    {
        public string LocalClientId { get; }
        public string RemoteClientId { get; }
        public string UserId { get; }
        public string InstanceId { get; }
        public IDictionary<string, string> BoundRecords { get; }

        public SignallingPeer(string localClientId, string remoteClientId, IDictionary<string, string> boundRecords)
        {
            LocalClientId = localClientId;
            RemoteClientId = remoteClientId;
            BoundRecords = boundRecords;

            // Record values are JSON-encoded strings, so the stored text "\"abc\"" decodes to abc.
            // A missing user record leaves UserId empty, and a missing instance record falls back
            // to the remote client id.
            UserId = boundRecords.TryGetValue("RecordKeyUserId", out var encodedId)
                ? JsonConvert.DeserializeObject<string>(encodedId)
                : string.Empty;

            InstanceId = boundRecords.TryGetValue("RecordKeyInstanceId", out var encodedInstanceId)
                ? JsonConvert.DeserializeObject<string>(encodedInstanceId)
                : remoteClientId;
        }

        public override string ToString()
        {
            return "SignallingPeer: " +
                "\nInstanceId: " + InstanceId +
                " \nRemoteClientId: " + RemoteClientId +
                " \nLocalClientId:" + LocalClientId +
                " \nUserId: " + UserId +
                " \n ";
        }
    }
}
