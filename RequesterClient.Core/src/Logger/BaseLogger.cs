/*
 * Base ILogger that gates logging on a feature toggle and sends analytics events to App Center,
 * adding platform, OS version and device model to every event. Log here returns after the feature
 * check without writing anything; overrides can use GetFullMessage to format a line. The feature
 * config service is resolved from the MvvmLight container on first use.
 */
using System;
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using Refit;
using Plugin.DeviceInfo;
using Microsoft.AppCenter.Analytics;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Logger
{
    public class BaseLogger : ILogger
    {
        public const string DefaultTag = "RFR";

        /// <summary>
        /// Lazy, so the container is queried on first use rather than at construction. It is
        /// virtual, so a derived class can return its own instance.
        /// </summary>
        protected virtual Lazy<IFeatureConfigService> FeatureConfigService { get; } = new Lazy<IFeatureConfigService>(() => SimpleIoc.Default.GetInstance<IFeatureConfigService>());

        public BaseLogger()
        {
        }

        public virtual void Log(LogLevel level, string tag, string message, Exception exception = null)
        {
            // Only an explicit true lets logging continue.
            if (FeatureConfigService.Value.FeatureConfig.IsFeatureEnabled(ToggleableFeature.LoggingEnabled) != true)
            {
                return;
            }
        }

        /// <summary>
        /// Events are dropped in development builds. The caller's dictionary is modified in place
        /// by the assignments below.
        /// </summary>
        public void LogEvent(EventType eventType, Dictionary<string, string> properties = null)
        {
            if (ApiConfigurationManager.IsDevelopment)
            {
                return;
            }

            if (properties == null)
            {
                properties = new Dictionary<string, string>();
            }

            Plugin.DeviceInfo.Abstractions.Platform currentPlatform = Plugin.DeviceInfo.Abstractions.Platform.Unknown;

            // If the platform lookup fails, the value stays at Unknown and the event is still
            // sent.
            try
            {
                currentPlatform = CrossDeviceInfo.Current.Platform;
            }
            catch(Exception)
            {
            }

            // Any Platform, OSVersion or Device value already supplied by the caller is replaced.
            properties[Enum.GetName(typeof(MetricsType), MetricsType.Platform)] = Enum.GetName(typeof(Plugin.DeviceInfo.Abstractions.Platform), currentPlatform);
            // For example, platform Android with version 10 gives "Android 10".
            properties[Enum.GetName(typeof(MetricsType), MetricsType.OSVersion)] = Enum.GetName(typeof(Plugin.DeviceInfo.Abstractions.Platform), currentPlatform) + " " + CrossDeviceInfo.Current.Version;
            properties[Enum.GetName(typeof(MetricsType), MetricsType.Device)] = CrossDeviceInfo.Current.Model;

            Analytics.TrackEvent(Enum.GetName(typeof(EventType), eventType), properties);
        }

        public void LogEvent(EventType eventType, MetricsType metricsType, double metricsValue)
        {
            // The double is converted with the current culture's default formatting.
            LogEvent(eventType, metricsType, metricsValue.ToString());
        }

        public void LogEvent(EventType eventType, MetricsType metricsType, string metricsValue)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>()
            {
                { Enum.GetName(typeof(MetricsType), metricsType), metricsValue }
            };

            LogEvent(eventType, properties);
        }

        protected string GetFullMessage(LogLevel level, string tag, string message, Exception exception)
        {
            // Refit's ApiException carries the response body; when the body is present, it is
            // placed before the exception text.
            var apiExceptionMessage = exception is ApiException apiException && apiException.HasContent
                ? $"ApiException Content: '{apiException.Content}'\n"
                : string.Empty;

			var exceptionMessage = exception != null
				? $"\n{apiExceptionMessage}{exception}"
                : string.Empty;

            var tagMessage = string.IsNullOrEmpty(tag)
                ? string.Empty
                : $"[{tag}]";

            // For example, level Error, tag StatusManager, message "x" and no exception give
            // "[RFR][Error][StatusManager] x". With an exception, a newline and the exception's
            // ToString output follow.
            return $"[{DefaultTag}][{level}]{tagMessage} {message}{exceptionMessage}";
        }
    }
}
