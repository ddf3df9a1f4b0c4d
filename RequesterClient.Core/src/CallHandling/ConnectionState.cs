/*
 * Enumerates connection states; ISignalling reports its current state and its changes with these
 * values.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public enum ConnectionState

    {

        Undefined,

        Disconnected,

        Connected,

        Disconnecting,

        Connecting

    }

}
