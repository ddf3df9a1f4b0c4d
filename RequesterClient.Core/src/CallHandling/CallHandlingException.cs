/*
 * Exception carrying a CallHandlingExceptionType category plus, depending on the constructor used,
 * either the profiles affected by the failure or a native error message that becomes the
 * exception's Message.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    public class CallHandlingException : Exception
    {
        public CallHandlingExceptionType Type { get; }

        /// <summary>
        /// Set only by the constructor that takes profiles; the other two constructors leave it
        /// null.
        /// </summary>
        public ProfileModel[] AffectedProfiles { get; }

        public CallHandlingException(CallHandlingExceptionType type)
        {
            this.Type = type;
        }

        public CallHandlingException(CallHandlingExceptionType type, ProfileModel[] affectedProfiles)
        {
            this.Type = type;
            this.AffectedProfiles = affectedProfiles;
        }

        public CallHandlingException(CallHandlingExceptionType type, string nativeErrorMessage) : base(nativeErrorMessage)
        {
            this.Type = type;
        }
    }
}
