/*
 * Resolves a backend environment identifier into hostnames and ports through
 * Environments.GetApiConfiguration, and builds the https base URLs from them. LoadConfiguration
 * reads the identifier saved under the "environments" setting. If that value is empty or
 * deprecated, it falls back to the first entry of the bundled asset, while
 * LoadSecondaryConfiguration takes the second entry. SetApiConfiguration is the single writer of
 * the static state: it stores the resolved configuration, saves the identifier back to settings
 * and records it for CurrentEnvironment and IsDevelopment. A load method must run before the URL
 * properties or IsLocalEnvironment are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Plugin.Settings.Abstractions;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    public class ApiConfiguration
    {
        public string IdentityHostname { get; set; }

        public string BusinessHostname { get; set; }

        public int IdentityPort { get; set; }

        public int BusinessPort { get; set; }
    }

    public static class ApiConfigurationManager
    {
        private const string ConfigurationFileName = "ApiConfiguration";

        /// <summary>
        /// IsSecondaryAccount compares against these lowercase entries after lowercasing its input.
        /// </summary>
        private static readonly HashSet<string> SecondaryAccounts = new HashSet<string>
        {
            "windowsstorereview.technician@vendor.example",
            "windowsstorereview.expert@vendor.example",
            "appstorereview.technician@vendor.example",
            "appstorereview.expert@vendor.example",
            "vuzixstorereview.technician@example.com",
            "vuzixstorereview.expert@example.com",
            "playstorereview.expert@vendor.example",
            "playstorereview.technician@vendor.example",
            "qastoreexp1@vendor.example",
            "qastoreexp2@vendor.example",
            "qastoretech1@vendor.example",
            "qastoretech2@vendor.example"
        };

        /// <summary>
        /// Stays empty until SetApiConfiguration runs, so CurrentEnvironment reports "Custom"
        /// before any load.
        /// </summary>
        private static string currentEnvironmentIdentifier = string.Empty;

        private static ApiConfiguration apiConfiguration;
        /// <summary>
        /// Any identifier without a display string, such as one set for a custom setup, is reported
        /// as "Custom".
        /// </summary>
        public static string CurrentEnvironment => Environments.EnvironmentDisplayStrings.TryGetValue(currentEnvironmentIdentifier, out var environment) ? environment : "Custom";

        public static bool IsDevelopment => IsLocalEnvironment || Environments.DevelopmentEnvironments.Contains(currentEnvironmentIdentifier);

        /// <summary>
        /// Both hostnames must be local-hostname keys; a local identity host with a remote business
        /// host counts as non-local.
        /// </summary>
        public static bool IsLocalEnvironment => Environments.LocalHostnames.ContainsKey(apiConfiguration.IdentityHostname) && Environments.LocalHostnames.ContainsKey(apiConfiguration.BusinessHostname);

        public static string IdentityServiceUrl
        {
            get
            {
                // No load method has run yet, so no URL can be built.
                if (apiConfiguration == null)
                    throw new NullReferenceException(typeof(ApiConfiguration).ToString());

                return $"https://{apiConfiguration.IdentityHostname}:{apiConfiguration.IdentityPort}";
            }
        }

        public static string BusinessServiceUrl
        {
            get
            {
                if (apiConfiguration == null)
                    throw new NullReferenceException(typeof(ApiConfiguration).ToString());

                return $"https://{apiConfiguration.BusinessHostname}:{apiConfiguration.BusinessPort}";
            }
        }

        public static void LoadConfiguration(IAssetLoader resourceLoader, ISettings settings)
        {
            var environment = settings.GetValueOrDefault("environments", string.Empty);

            // Deprecated identifiers saved by earlier runs are replaced with the asset default,
            // which SetApiConfiguration then saves over the old value.
            if (string.IsNullOrEmpty(environment) || Environments.DeprecatedEnvironments.Contains(environment))
                environment = LoadEnvironmentAsset(resourceLoader, 0);

            SetApiConfiguration(environment, settings);
        }

        public static void LoadSecondaryConfiguration(IAssetLoader resourceLoader, ISettings settings)
        {
            // The second asset entry is saved to settings, so a later LoadConfiguration keeps
            // using it until ResetEnvironment runs.
            SetApiConfiguration(LoadEnvironmentAsset(resourceLoader, 1), settings);
        }

        public static void ResetEnvironment(IAssetLoader resourceLoader, ISettings settings)
        {
            // Removing the saved identifier forces LoadConfiguration down the asset-default path.
            settings.Remove("environments");
            LoadConfiguration(resourceLoader, settings);
        }

        public static bool IsSecondaryAccount(string accountToCheck)
        {
            // Matching is case-insensitive, and a null account throws NullReferenceException.
            return SecondaryAccounts.Contains(accountToCheck.ToLower());
        }

        internal static void SetApiConfiguration(string environment, ISettings settings)
        {
            var apiSettings = Environments.GetApiConfiguration(environment);

            // A port of 0 means unset and becomes 443, so the URLs always carry an explicit port.
            if (apiSettings.IdentityPort == 0)
                apiSettings.IdentityPort = 443;

            if (apiSettings.BusinessPort == 0)
                apiSettings.BusinessPort = 443;

            apiConfiguration = apiSettings;

            settings.AddOrUpdateValue("environments", environment);
            currentEnvironmentIdentifier = environment;
        }

        private static string LoadEnvironmentAsset(IAssetLoader resourceLoader, int index)
        {
            // The asset is split on commas and spaces, so "alpha,beta" gives "alpha" at index 0
            // and "beta" at index 1. An asset with fewer entries than the index throws
            // IndexOutOfRangeException.
            return resourceLoader.LoadStringAsset(ConfigurationFileName).Split(',', ' ')[index].Trim().ToLower();
        }
    }
}
