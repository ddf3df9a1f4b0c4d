/*
 * Maps an environment identifier to the hostnames and ports of the identity and business APIs. It
 * also holds sets and display names used to classify environments. GetApiConfiguration first
 * checks the identifier against the local hostname table, case-sensitively, and builds cloud
 * hostnames only when that lookup fails.
 */
using SelmeVex.TeleService.RequesterClient.Core.Service;
using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public static class Environments
    {
        public static HashSet<string> DeprecatedEnvironments { get; } = new HashSet<string> { "production" };
        public static HashSet<string> DevelopmentEnvironments { get; } = new HashSet<string> { "localhost", "dev" };

        public static IReadOnlyDictionary<string, string> EnvironmentDisplayStrings { get; } = new Dictionary<string, string>
        {
            { "dev", "Development" },
            { "sta", "Stable (Internal Prod)" },
            { "cen", "Production Shared" },
            { "dra", "Production Custom" },
            { "eri", "Production Custom" },
            { "for", "Production Custom" }
        };

        internal static readonly IReadOnlyDictionary<string, string> LocalHostnames = new Dictionary<string, string>
        {
            { "localhost", "local" },
            { "DEV-WS-01", "DeveloperA" },
            { "DEV-WS-02", "DeveloperB" },
            { "DEV-WS-03", "DeveloperC" },
        };

        /// <summary>
        /// A known local name puts both services on that host, with identity on port 5000 and
        /// business on port 5001. Any other name returns null.
        /// </summary>
        public static ApiConfiguration GetLocalApiConfiguration(string localHostname) =>
            LocalHostnames.ContainsKey(localHostname)
                ? new ApiConfiguration
                {
                    BusinessHostname = localHostname,
                    IdentityHostname = localHostname,
                    IdentityPort = 5000,
                    BusinessPort = 5001,
                }
                : null;

        public static ApiConfiguration GetApiConfiguration(string environmentIdentifier)
        {
            // A null identifier throws here, from the dictionary key lookup.
            if (LocalHostnames.ContainsKey(environmentIdentifier))
            {
                return GetLocalApiConfiguration(environmentIdentifier);
            }

            // Lowercasing runs only after the local lookup, so local keys must match case exactly,
            // while cloud identifiers match in any case. For example, "Sta" becomes the prefix
            // "sta" for both hostnames, and both ports are 443.
            environmentIdentifier = environmentIdentifier.ToLower();

            return new ApiConfiguration
            {
                BusinessHostname = environmentIdentifier + "-api-prod.vendor-cloud.example",
                IdentityHostname = environmentIdentifier + "-identity-prod.vendor-cloud.example",
                IdentityPort = 443,
                BusinessPort = 443,
            };
        }
    }
}
