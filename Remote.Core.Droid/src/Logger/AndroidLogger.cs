/*
 * Sends log calls to Android's log, but only while the LoggingEnabled feature is on. Trace maps to
 * Verbose, and Debug, Info, Warn and Error map to their Android namesakes. When an exception is
 * given, the .NET exception is wrapped as a Java throwable and passed with the message; otherwise
 * the message-only overload is used. Nothing is buffered, since each call writes straight through.
 */
using System;
using Android.Util;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using Exception = Java.Lang.Exception;

namespace Remote.Core.Droid.Logger
{
    public class AndroidLogger : BaseLogger
    {
        /// <summary>
        /// Writes the message to the Android log using the provided <see cref="LogLevel"/>.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="tag">The log tag.</param>
        /// <param name="message">The log message.</param>
        /// <param name="exception">The log exception if available.</param>
        public override void Log(LogLevel level, string tag, string message, System.Exception exception = null)
        {
            // When the LoggingEnabled feature is off, every message is dropped, whatever its
            // level.
            if (!FeatureConfigService.Value.FeatureConfig.IsFeatureEnabled(ToggleableFeature.LoggingEnabled))
            {
                return;
            }

            // A null tag falls back to GARMEREN, so every entry carries a tag.
            tag = tag ?? "GARMEREN";
            // Any level other than these five matches no case and writes nothing.
            switch (level)
            {
                case LogLevel.Trace:
                    // Without an exception, the message-only overload is used, and the same split
                    // repeats for every level below.
                    if (exception == null)
                    {
                        Android.Util.Log.Verbose(tag, message);
                    }
                    else
                    {
                        // Exception in this file means Java.Lang.Exception, so FromException wraps
                        // the .NET exception into a throwable that Android's log overloads accept,
                        // keeping its message and stack in the entry.
                        Android.Util.Log.Verbose(tag, Exception.FromException(exception), message);
                    }

                    break;
                case LogLevel.Debug:
                    if (exception == null)
                    {
                        Android.Util.Log.Debug(tag, message);
                    }
                    else
                    {
                        Android.Util.Log.Debug(tag, Exception.FromException(exception), message);
                    }

                    break;
                case LogLevel.Info:
                    if (exception == null)
                    {
                        Android.Util.Log.Info(tag, message);
                    }
                    else
                    {
                        Android.Util.Log.Info(tag, Exception.FromException(exception), message);
                    }

                    break;
                case LogLevel.Warn:
                    if (exception == null)
                    {
                        Android.Util.Log.Warn(tag, message);
                    }
                    else
                    {
                        Android.Util.Log.Warn(tag, Exception.FromException(exception), message);
                    }
                    break;
                case LogLevel.Error:
                    if (exception == null)
                    {
                        Android.Util.Log.Error(tag, message);
                    }
                    else
                    {
                        Android.Util.Log.Error(tag, Exception.FromException(exception), message);
                    }
                    break;
            }
        }
    }
}
