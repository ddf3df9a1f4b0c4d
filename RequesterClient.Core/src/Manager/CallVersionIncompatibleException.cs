/*
 * Signals that a call feature is unavailable, takes its message from CallProtocolVersion, and
 * keeps the feature so handlers can check which one.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class CallVersionIncompatibleException : Exception
    {
        public CallVersionIncompatibleException(CallFeature feature) : base(CallProtocolVersion.GetFeatureDisabledMessage(feature))
        {
            Feature = feature;
        }

        public CallFeature Feature { get; }
    }
}
