// Stand-in for FM.IceLink's logging (Log, LogLevel, LogEvent, LogProvider, DebugLogProvider): the stand-in's own events go to registered providers.
using System;
using System.Collections.Generic;

namespace FM.IceLink
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        None
    }

    public class LogEvent
    {
        public LogEvent(LogLevel logLevel, string tag, string message, Exception exception)
        {
            Timestamp = DateTime.UtcNow;
            LogLevel = logLevel;
            Tag = tag;
            Message = message;
            Exception = exception;
        }

        public DateTime Timestamp { get; }

        public LogLevel LogLevel { get; }

        public string Tag { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Receives the events at or above its level.
    /// </summary>
    public abstract class LogProvider
    {
        protected LogProvider(LogLevel level)
        {
            Level = level;
        }

        public LogLevel Level { get; set; }

        public void Log(LogEvent logEvent)
        {
            if (logEvent.LogLevel >= Level && logEvent.LogLevel != LogLevel.None)
            {
                DoLog(logEvent);
            }
        }

        protected abstract void DoLog(LogEvent logEvent);

        protected string GenerateLogLine(LogEvent logEvent)
        {
            var line = $"{logEvent.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{logEvent.Tag}] {logEvent.LogLevel.ToString().ToUpperInvariant()} {logEvent.Message}";
            return logEvent.Exception == null ? line : line + Environment.NewLine + logEvent.Exception;
        }
    }

    /// <summary>
    /// Writes log lines to the debug output.
    /// </summary>
    public class DebugLogProvider : LogProvider
    {
        public DebugLogProvider(LogLevel level) : base(level)
        {
        }

        protected override void DoLog(LogEvent logEvent)
        {
            System.Diagnostics.Debug.WriteLine(GenerateLogLine(logEvent));
        }
    }

    public static class Log
    {
        private static readonly List<LogProvider> providers = new List<LogProvider>();

        public static void RegisterProvider(LogProvider provider)
        {
            lock (providers)
            {
                providers.Add(provider);
            }
        }

        public static void RemoveProvider(LogProvider provider)
        {
            lock (providers)
            {
                providers.Remove(provider);
            }
        }

        /// <summary>
        /// The logging methods here are internal, and the stub has no Info, Verbose or Fatal, so
        /// only the stub's own code writes events; FM.IceLink's Log offers public methods such as
        /// Info and Warn to applications.
        /// </summary>
        internal static void Debug(string tag, string message)
        {
            Write(LogLevel.Debug, tag, message, null);
        }

        internal static void Warn(string tag, string message, Exception exception = null)
        {
            Write(LogLevel.Warn, tag, message, exception);
        }

        internal static void Error(string tag, string message, Exception exception = null)
        {
            Write(LogLevel.Error, tag, message, exception);
        }

        private static void Write(LogLevel level, string tag, string message, Exception exception)
        {
            LogProvider[] current;
            lock (providers)
            {
                current = providers.ToArray();
            }
            var logEvent = new LogEvent(level, tag, message, exception);
            foreach (var provider in current)
            {
                try
                {
                    provider.Log(logEvent);
                }
                catch
                {
                    // A failing provider must not break the caller.
                }
            }
        }
    }
}
