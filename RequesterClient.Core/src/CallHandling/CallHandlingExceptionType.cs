/*
 * Enumerates the kinds of call-handling exception, with Unknown as the zero default.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public enum CallHandlingExceptionType

    {

        Unknown,

        NoParticipantsAvailable,

        CallInProgress,

        NoAdHocCalls,

        Native

    }

}
