/*
 * Holds the app's feature settings (local toggles, tenant participant limits, links and app id) as
 * one storable model row whose Id defaults to 1.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.FeatureToggle
{
    public class FeatureConfig : IFeatureConfig, IStorableModel<long>, IStorableModel
    {
        public bool CreateIncidentOnContactAdd { get; set; } = false;
        public int? TenantId { get; set; }

        //Some older backends do not support this and have to return null for this attribute
        //This is a workaround to still let them work.
        public bool IncludesBackendTenantConfig { get; set; } = false;

        public bool IsMultiBrandEnabled { get; set; } = false;

        /// <summary>
        /// Ignored by the SQLite mapping, so the toggles are not saved with the row and come only
        /// from whatever populates the object in memory.
        /// </summary>
        [Ignore]
        public Dictionary<ToggleableFeature, bool> FeatureToggles { get; set; } = new Dictionary<ToggleableFeature, bool>();

        public bool IsFeatureEnabled(ToggleableFeature feature)
        {
            // A feature missing from the dictionary, or a null dictionary, counts as disabled
            // instead of throwing.
            return FeatureToggles != null && FeatureToggles.ContainsKey(feature) && FeatureToggles[feature];
        }

        public int MaximumIncidentParticipants { get; set; } = 4;
        public int MaximumCallParticipants { get; set; } = 4;
        
        public string ComServerRegistrationAppId { get; set; } = "app-remote";
        public string PrivacyPolicyUrl { get; set; }
        public string ImprintPrefix { get; set; }
        /// <summary>
        /// The fixed default Id keeps a single configuration row, which FeatureConfigService reads
        /// and overwrites.
        /// </summary>
        public long Id { get; set; } = 1;
    }
}
