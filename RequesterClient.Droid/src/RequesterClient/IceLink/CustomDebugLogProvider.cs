/*
 * Routes IceLink library log events into the app logger. The base provider is built with a minimum
 * level and passes each event to DoLog, which maps the event onto the app's LogLevel and writes
 * the base-formatted line under the event's tag.
 */
using FM.IceLink;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using LogLevel = SelmeVex.TeleService.RequesterClient.Core.Logger.LogLevel;

namespace RequesterClient.IceLink
{
    public class CustomDebugLogProvider : DebugLogProvider
    {
        private readonly ILogger logger;

        public CustomDebugLogProvider(FM.IceLink.LogLevel level, ILogger logger) : base(level)
        {
            // Every line from this provider carries the "IceLink" tag on top of the event's own
            // tag.
            this.logger = logger.Tag("IceLink");
        }

        protected override void DoLog(LogEvent logItem)
        {
            LogLevel logLevel;

            switch (logItem.LogLevel)
            {
                // Fatal falls through to Error. Both also raise an ApiError event classed as
                // MissedCall, with text such as "[tag] message".
                case FM.IceLink.LogLevel.Fatal:
                case FM.IceLink.LogLevel.Error:
                    logLevel = LogLevel.Error;
                    logger.LogEvent(EventType.ApiError, MetricsType.MissedCall, $"[{logItem.Tag}] {logItem.Message}");
                    break;
                case FM.IceLink.LogLevel.Warn:
                    logLevel = LogLevel.Warn;
                    break;
                case FM.IceLink.LogLevel.Verbose:
                    logLevel = LogLevel.Verbose;
                    break;
                case FM.IceLink.LogLevel.Debug:
                    logLevel = LogLevel.Debug;
                    break;
                // Any other level, such as Info, becomes Info.
                default:
                    logLevel = LogLevel.Info;
                    break;
            }

            logger.Log(logLevel, logItem.Tag, GenerateLogLine(logItem), null);
        }
    }
}
