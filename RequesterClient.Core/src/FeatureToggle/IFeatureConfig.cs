using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.FeatureToggle
{
    /// <summary>
    /// Dictionary containing all the keys for feature toggling. More feature toggle keys can be created if needed.
    /// </summary>
    public enum ToggleableFeature
    {
        /// <summary>
        /// None is the default value and does not name a real feature.
        /// </summary>
        None,
        CreateOpenIncident,
        CreateOpenIncidentAssignedToSelf,
        CreateIncidentForContact,
        AddContacts,
        ExpertsCanRemoveContacts,
        ExpertsCanSeeOpenIncidents,
        AddRemoveParticipants,
        LoggingEnabled,
        RegistrationEnabled,
        ShowDebugPage,
        DiagnosticsMode,
        PairWithGlasses,
        /// <summary>
        /// Enum values are used as dictionary keys, so renaming or reordering members changes
        /// persisted or compared keys.
        /// </summary>
        ExtendedIceLinkLogs,
        UseAec,
        ArAnnotations,
        LightPreLoginPages,
        TrustCustomCertificates
    }

    /// <summary>
    /// Per-tenant feature switches and limits read by the app.
    /// </summary>
    public interface IFeatureConfig
    {
        /// <summary>
        /// A feature missing from this dictionary is not listed as enabled here; IsFeatureEnabled
        /// decides how that case is answered.
        /// </summary>
        Dictionary<ToggleableFeature, bool> FeatureToggles { get; }

        /// <summary>
        /// Returns true if a feature is enabled, false otherwise.
        /// </summary>
        /// <param name="feature">The feature that should be checked for</param>
        bool IsFeatureEnabled(ToggleableFeature feature);

        /// <summary>
        /// Maximum number of contacts allowed to participate in an incident
        /// </summary>
        int MaximumIncidentParticipants { get; set; }

        /// <summary>
        /// Maximum number of contacts allowed to participate in a call
        /// </summary>
        int MaximumCallParticipants { get; set; }

        /// <summary>
        /// Indicates whether an incident should be created when contact is being added
        /// </summary>
        bool CreateIncidentOnContactAdd { get; set; }

        /// <summary>
        /// ECS-Id for App-Registration. Must be set in order to use push notifications.
        /// </summary>
        string ComServerRegistrationAppId { get; }

        /// <summary>
        /// TenantId associated to this feature config. Not set if multi brand is not enabled
        /// </summary>
        int? TenantId { get; }

        /// <summary>
        /// Indicated if tenant config is included in the feature config
        /// </summary>
        bool IncludesBackendTenantConfig { get; set; }

        /// <summary>
        /// Indicates wether the app source was build for brand, this will have impact on UI and initialization behaviour
        /// </summary>
        bool IsMultiBrandEnabled { get; set; }

        /// <summary>
        /// Link to the apps privacy policy
        /// </summary>
        string PrivacyPolicyUrl { get; set; }

        /// <summary>
        /// Links to the imprint website of the brand
        /// </summary>
        string ImprintPrefix { get; set; }
    }
}
