/*
 * Exception for media failures that carries a MediaExceptionType category, which the message
 * constructors default to Other.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public class MediaException : Exception
    {
        public MediaExceptionType ExceptionType { get; }
        /// <summary>
        /// This constructor leaves ExceptionType at the enum's zero value.
        /// </summary>
        public MediaException()
        {

        }
        public MediaException(string message, MediaExceptionType mediaExceptionType = MediaExceptionType.Other) : base(message)
        {
			ExceptionType = mediaExceptionType;
		}
        public MediaException(string message, Exception exception, MediaExceptionType mediaExceptionType = MediaExceptionType.Other) : base(message, exception)
		{
			ExceptionType = mediaExceptionType;
		}
    }
}
