using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.FeatureToggle
{
    /// <summary>
    /// Owns the active feature config and its loading and resetting.
    /// </summary>
    public interface IFeatureConfigService
    {
        /// <summary>
        /// Holds the config that LoadFeatureConfig fills and ResetConfig returns to defaults.
        /// </summary>
        IFeatureConfig FeatureConfig { get; }

        /// <summary>
        /// Loads the feature toggle
        /// </summary>
        Task LoadFeatureConfig();

        /// <summary>
        /// Resets all feature config settings to default.
        /// </summary>
        void ResetConfig();
    }
}
