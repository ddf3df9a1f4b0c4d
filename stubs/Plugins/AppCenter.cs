// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes (not served here): nothing is sent; calls are recorded in memory.
// Seam: Analytics.TrackedEvents and AppCenter.StartedServices let a test or the device stand-in read what was recorded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly List<Type> startedServices = new List<Type>();

        /// <summary>
        /// Services passed to <see cref="Start"/> so far.
        /// </summary>
        public static IReadOnlyList<Type> StartedServices
        {
            get
            {
                lock (startedServices)
                {
                    return startedServices.ToList();
                }
            }
        }

        /// <summary>
        /// Records the services; there is no App Center service to connect to.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            lock (startedServices)
            {
                startedServices.AddRange(services.Where(s => !startedServices.Contains(s)));
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        private static readonly List<KeyValuePair<string, IDictionary<string, string>>> trackedEvents = new List<KeyValuePair<string, IDictionary<string, string>>>();

        /// <summary>
        /// Events tracked so far (name and a copy of the properties), oldest first.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, IDictionary<string, string>>> TrackedEvents
        {
            get
            {
                lock (trackedEvents)
                {
                    return trackedEvents.ToList();
                }
            }
        }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var copy = properties == null ? null : new Dictionary<string, string>(properties);
            lock (trackedEvents)
            {
                trackedEvents.Add(new KeyValuePair<string, IDictionary<string, string>>(name, copy));
            }
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>
    /// Only named as a service for <see cref="AppCenter.Start"/>; crashes are not reported.
    /// </summary>
    public static class Crashes
    {
    }
}
