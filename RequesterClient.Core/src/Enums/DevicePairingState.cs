/*
 * Pairing states; NotPaired is 0, so an unset value reads NotPaired.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Enums
{
    public enum DevicePairingState
    {
        NotPaired,
        Paired,
        Pairing,
        ConnectionLost
    }
}
