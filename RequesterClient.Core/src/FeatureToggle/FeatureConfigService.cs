/*
 * Builds the active feature configuration in layers. ResetConfig fills a new FeatureConfig from a
 * bundled JSON asset. LoadFeatureConfig then overlays tenant values from the cached database row,
 * overlays backend values when a connection exists, and writes the result back to the cache.
 * LoadFeatureConfig works on the object ResetConfig created, so ResetConfig has to run first.
 * Dependencies come from the IoC container at first use, not at construction.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.FeatureToggle
{
    public class FeatureConfigService : IFeatureConfigService
    {
        private readonly Lazy<ILogger> logger;
        private readonly Lazy<IApiService> apiService;
        private readonly Lazy<IRepository> repository;
        private readonly Lazy<IAssetLoader> assetLoader;
        private readonly Lazy<IConnectivity> connectivity;

        public IFeatureConfig FeatureConfig { get; private set; }

        /// <summary>
        /// Each Lazy defers its container lookup, so dependencies only need to be registered by the
        /// time they are first used.
        /// </summary>
        public FeatureConfigService(SimpleIoc ioc)
        {
            logger = new Lazy<ILogger>(ioc.GetInstance<ILogger>);
            apiService = new Lazy<IApiService>(ioc.GetInstance<IApiService>);
            repository = new Lazy<IRepository>(ioc.GetInstance<IRepository>);
            assetLoader = new Lazy<IAssetLoader>(ioc.GetInstance<IAssetLoader>);
            connectivity = new Lazy<IConnectivity>(ioc.GetInstance<IConnectivity>);
        }

        public async Task LoadFeatureConfig()
        {
            // A missing row gives a default FeatureConfig whose IncludesBackendTenantConfig is
            // false, so nothing is copied from it.
            var cachedConfig = await repository.Value.GetDataAsync<FeatureConfig>(x => x.Id == 1) ?? new FeatureConfig();
            // The flag marks rows that hold tenant values; any other row leaves the values from
            // the JSON asset untouched.
            if (cachedConfig.IncludesBackendTenantConfig)
            {
                this.FeatureConfig.MaximumCallParticipants = cachedConfig.MaximumCallParticipants;
                this.FeatureConfig.MaximumIncidentParticipants = cachedConfig.MaximumIncidentParticipants;
                this.FeatureConfig.CreateIncidentOnContactAdd = cachedConfig.CreateIncidentOnContactAdd;
                this.FeatureConfig.IsMultiBrandEnabled = cachedConfig.IsMultiBrandEnabled;
                this.FeatureConfig.IncludesBackendTenantConfig = true;
            }

            // When offline, the cached tenant values stay. When online, backend values replace
            // them field by field. An exception from the API call propagates and skips the cache
            // write.
            if (connectivity.Value.IsConnected)
            {
                await LoadTenantConfiguration();
            }

            // Also runs when offline, saving the asset values together with any cached tenant
            // values.
            await CacheConfiguration();
        }

        public void ResetConfig()
        {
            this.FeatureConfig = LoadLocalConfiguration();
        }

        private FeatureConfig LoadLocalConfiguration()
        {
            var config = new FeatureConfig();
            try
            {
                string fileName = "FeatureConfig.json";
                // PopulateObject sets only the properties present in the JSON; the rest keep their
                // initializer defaults, for example 4 call participants.
                JsonConvert.PopulateObject(assetLoader.Value.LoadStringAsset(fileName), config);
            }
            catch (Exception e)
            {
                // A missing or malformed asset is logged, and the defaults are returned instead of
                // an exception.
                logger.Value.Error("Failed to load feature toggle configuration", e);
            }
            return config;
        }

        private async Task LoadTenantConfiguration()
        {
            var tenantConfig = await apiService.Value.GetTenantConfiguration();
            // A null field in the backend response leaves the current value in place, so a partial
            // response overrides only what it contains.
            if (tenantConfig.MaxParticipantsPerCall.HasValue)
            {
                this.FeatureConfig.MaximumCallParticipants = tenantConfig.MaxParticipantsPerCall.Value;
            }
            if (tenantConfig.MaxParticipantsPerIncident.HasValue)
            {
                this.FeatureConfig.MaximumIncidentParticipants = tenantConfig.MaxParticipantsPerIncident.Value;
            }
            if (tenantConfig.CreateIncidentOnContactAdd.HasValue)
            {
                this.FeatureConfig.CreateIncidentOnContactAdd = tenantConfig.CreateIncidentOnContactAdd.Value;
            }
            if (tenantConfig.MultiBrandEnabled.HasValue)
            {
                this.FeatureConfig.IsMultiBrandEnabled = tenantConfig.MultiBrandEnabled.Value;
            }
            // Set even if every field was null, which makes the next LoadFeatureConfig copy this
            // cached row.
            this.FeatureConfig.IncludesBackendTenantConfig = true;
        }

        private async Task CacheConfiguration()
        {
            // The cast needs the concrete FeatureConfig type, the only type ResetConfig assigns.
            // Its default Id of 1 makes this replace the row read at the start of
            // LoadFeatureConfig.
            await repository.Value.InsertOrUpdateAsync<FeatureConfig>((FeatureConfig)this.FeatureConfig);
        }
    }
}
