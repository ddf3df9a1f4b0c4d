/*
 * Enumerates conference error kinds; None is fixed at zero, the value of an unset field.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public enum ConferenceErrorType

    {

        None = 0,

        Unknown,

        Signal,

        Media,

        Connection,

        Native

    }

}
