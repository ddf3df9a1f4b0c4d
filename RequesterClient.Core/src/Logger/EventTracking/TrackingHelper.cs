/*
 * Buckets a duration into a text range for analytics properties.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking
{
    public static class TrackingHelper
    {
        public static string GetTimeIntervalForMetrics(double time, double step = 5, double limitValue = 20, string measure = "s")
        {
            if (time > limitValue)
            {
                return $"{limitValue}{measure}+";
            } else
            {
                // With step 5, time 7 gives "5 - 10 s". Time 20 is not above the limit and gives
                // "20 - 25 s", while 25 gives "20s+".
                var lower = Math.Floor(time / step) * step;
                var upper = lower + step;

                return $"{lower} - {upper} {measure}";
            }
        }
    }
}
