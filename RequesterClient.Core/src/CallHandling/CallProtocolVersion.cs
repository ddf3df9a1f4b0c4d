/*
 * Holds the current call protocol version, which starts at Version.ClientCallVersion and can be
 * changed only inside this assembly, and extends CallFeature with version checks.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    public static class CallProtocolVersion
    {
        public static int Current { get; internal set; } = Version.ClientCallVersion;

        public static bool IsEnabledForVersion(this CallFeature callFeature, int callVersion)
        {
            // A feature is enabled when its enum value is at or below the version, e.g. a feature
            // valued 3 is on for version 3 or 4 and off for version 2.
            return (int) callFeature <= callVersion;
        }

        public static string GetFeatureDisabledMessage(this CallFeature callFeature)
        {
            return AppResources.CallIncompatibleVersionFeaturesDisabled;
        }
    }
}
