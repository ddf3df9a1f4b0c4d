/*
 * Enumerates the states a call can be in; None is zero, the value of an unset field.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public enum CallState

    {

        None,

        Active,

        Inviting,

        PendingInvite,

        Initializing,

        Ending

    }

}
