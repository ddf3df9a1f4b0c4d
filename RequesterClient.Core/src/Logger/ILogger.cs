/*
 * Declares logging of tagged messages at a LogLevel with an optional exception, and of EventType
 * events carrying string properties or one MetricsType value.
 */
using System;
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;

namespace SelmeVex.TeleService.RequesterClient.Core.Logger
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        /// <summary>
        /// Trace and Warn are aliases, equal in value to Verbose and Warning.
        /// </summary>
        Trace = Verbose,
        Warn = Warning
    }

    public interface ILogger
    {
        void Log(LogLevel level, string tag, string message, Exception exception = null);

        void LogEvent(EventType eventType, Dictionary<string, string> properties = null);

        void LogEvent(EventType eventType, MetricsType metricsType, double metricsValue);

        void LogEvent(EventType eventType, MetricsType metricsType, string metricsValue);
    }
}
