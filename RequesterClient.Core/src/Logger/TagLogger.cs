/*
 * Decorator that stamps a fixed tag on log calls and forwards everything to the wrapped logger. An
 * explicit non-empty tag still wins over the fixed one. Analytics events pass through unchanged,
 * with no tag added.
 */
using System;
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;

namespace SelmeVex.TeleService.RequesterClient.Core.Logger
{
    public class TagLogger : ILogger
    {
        private readonly ILogger logger;

        public TagLogger(ILogger logger, string tag)
        {
            this.logger = logger;
            Tag = tag;
        }

        public string Tag { get; }

        /// <summary>
        /// Extra overload without a tag parameter; it always uses Tag.
        /// </summary>
        public void Log(LogLevel level, string message, Exception exception = null)
        {
            logger.Log(level, Tag, message, exception);
        }

        public void Log(LogLevel level, string tag, string message, Exception exception = null)
        {
            // A null or empty tag falls back to Tag, so Log(Info, null, ...) on a TagLogger tagged
            // "StatusManager" logs with "StatusManager".
            var effectiveTag = string.IsNullOrEmpty(tag) ? Tag : tag;
            logger.Log(level, effectiveTag, message, exception);
        }

        public void LogEvent(EventType eventType, Dictionary<string, string> properties = null)
        {
            logger.LogEvent(eventType, properties);
        }

        public void LogEvent(EventType eventType, MetricsType metricsType, double metricsValue)
        {
            logger.LogEvent(eventType, metricsType, metricsValue);
        }

        public void LogEvent(EventType eventType, MetricsType metricsType, string metricsValue)
        {
            logger.LogEvent(eventType, metricsType, metricsValue);
        }
    }
}
