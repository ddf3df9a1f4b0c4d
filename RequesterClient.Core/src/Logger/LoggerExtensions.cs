/*
 * Shorthand methods that map each level to ILogger.Log with a null tag. Tag wraps a logger in a
 * TagLogger that carries a fixed tag.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Logger
{
    public static class LoggerExtensions
    {
        public static ILogger Tag(this ILogger logger, string tag)
        {
            return new TagLogger(logger, tag);
        }

        public static void Verbose(this ILogger logger, string message, Exception exception = null)
        {
            // A TagLogger replaces this null tag with its own.
            logger.Log(LogLevel.Verbose, null, message, exception);
        }

        public static void Debug(this ILogger logger, string message, Exception exception = null)
        {
            logger.Log(LogLevel.Debug, null, message, exception);
        }

        public static void Info(this ILogger logger, string message, Exception exception = null)
        {
            logger.Log(LogLevel.Info, null, message, exception);
        }

        public static void Warn(this ILogger logger, string message, Exception exception = null)
        {
            logger.Log(LogLevel.Warning, null, message, exception);
        }

        /// <summary>
        /// Unlike the other methods, message defaults to empty, so Error can be called with only an
        /// exception.
        /// </summary>
        public static void Error(this ILogger logger, string message = "", Exception exception = null)
        {
            logger.Log(LogLevel.Error, null, message, exception);
        }
    }
}
