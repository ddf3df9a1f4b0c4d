/*
 * Turns call and conference failures into user-facing resource strings. An arbitrary exception
 * goes through the extension overload. A CallHandlingException is mapped by its own Type. Any
 * other exception is first classified into a ConferenceErrorType, then mapped. Enum values with no
 * case fall back to the unknown-error message.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    public static class ConferenceErrorHelper
    {
        public static string GetConferenceErrorString(ConferenceErrorType errorType)
        {
            switch (errorType)
            {
                case ConferenceErrorType.Signal:
                    return AppResources.SignalConferenceErrorMessage;
                case ConferenceErrorType.Media:
                    return AppResources.MediaConferenceErrorMessage;
                case ConferenceErrorType.Connection:
                    return AppResources.ConnectionConferenceErrorMessage;
                case ConferenceErrorType.Native:
                    return AppResources.CallHandlingNativeException;
                // A null exception is classified as None, so GetConferenceErrorString on null
                // shows the call-ended text rather than an error.
                case ConferenceErrorType.None:
                    return AppResources.CallHandlingCallEnded;
                default:
                    return AppResources.UnknownConferenceErrorMessage;
            }
        }

        public static string GetConferenceErrorString(CallHandlingException e)
        {
            return ConferenceErrorHelper.GetConferenceErrorString(e.Type);
        }

        public static string GetConferenceErrorString(this Exception e)
        {
            // Checked before classification so a CallHandlingException keeps its specific message,
            // e.g. CallInProgress yields the already-in-progress text instead of the unknown
            // message that GetConferenceErrorType would give it.
            if (e is CallHandlingException castedException)
            {
                // Resolves to the CallHandlingException overload, which maps e.Type through the
                // CallHandlingExceptionType switch below.
                return GetConferenceErrorString(castedException);
            }

            return GetConferenceErrorString(GetConferenceErrorType(e));
        }

        public static string GetConferenceErrorString(CallHandlingExceptionType errorType)
        {
            switch (errorType)
            {
                case CallHandlingExceptionType.NoParticipantsAvailable:
                    return AppResources.CallHandlingNotAvailableText;
                case CallHandlingExceptionType.CallInProgress:
                    return AppResources.CallHandlingCallInProgressAlready;
                case CallHandlingExceptionType.NoAdHocCalls:
                    return AppResources.CallHandlingNoAdhocCalls;
                // Gives the same string as ConferenceErrorType.Native, so a native failure reads
                // the same by either route.
                case CallHandlingExceptionType.Native:
                    return AppResources.CallHandlingNativeException;
                default:
                    return AppResources.UnknownConferenceErrorMessage;
            }
        }

        public static ConferenceErrorType GetConferenceErrorType(Exception e)
        {
            switch (e)
            {
                // Matching null first keeps a missing exception from reaching the Unknown default.
                case null:
                    return ConferenceErrorType.None;
                // A SignalException with error code 0 counts as a connection failure; this guarded
                // case must stay above the unguarded SignalException case, or it would never
                // match.
                case SignalException castedException when castedException.ErrorCode == 0:
                    return ConferenceErrorType.Connection;
                case SignalException _:
                    return ConferenceErrorType.Signal;
                case MediaException _:
                    return ConferenceErrorType.Media;
                // Only the Native type is recognised here; other CallHandlingException types fall
                // to Unknown, which is why the string overload handles them before classifying.
                case CallHandlingException exception when exception.Type == CallHandlingExceptionType.Native:
                    return ConferenceErrorType.Native;
                default:
                    return ConferenceErrorType.Unknown;
            }
        }
    }
}
