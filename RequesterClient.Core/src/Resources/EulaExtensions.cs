using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Resources
{
    /// <summary>
    /// Provides extension methods for asset loading
    /// </summary>
    public static class EulaExtensions
    {
        /// <summary>
        /// Loads the and returns the eula
        /// </summary>
        /// <returns>The eula.</returns>
        /// <param name="assetLoader">Asset loader.</param>
        /// <param name="accepted">Whether the eula should be displayed as accepted.</param>
        public static Task<string> LoadEula(this IAssetLoader assetLoader, bool accepted)
        {
            return Task.Run<string>(() =>
            {
                var htmlString = LoadLocalizedAsset(assetLoader, "Legal", "Eula", "html");
                // The greedy (.*) takes everything up to the last " }" on the same line, so this
                // rule must stay alone on its line in the asset. Accepted hides the "not accepted"
                // paragraph.
                var htmlStringErrorChange = Regex.Replace(htmlString, "(p.notaccepted { display: )(.*)( })", accepted ? "$1none$3" : "$1inherit$3");
                // Runs on the output of the first replace; with accepted false both paragraphs are
                // toggled the other way, showing only the "not accepted" text.
                var htmlStringSuccessChange = Regex.Replace(htmlStringErrorChange, "(p.accepted { display: )(.*)( })", accepted ? "$1inherit$3" : "$1none$3");
                return htmlStringSuccessChange;
            });
        }

        /// <summary>
        /// Loads the and returns the imprint
        /// </summary>
        /// <returns>The imprint</returns>
        /// <param name="assetLoader">Asset loader.</param>
        public static Task<string> LoadImprint(this IAssetLoader assetLoader)
        {
            return Task.Run<string>(() =>
            {
                var htmlString = LoadLocalizedAsset(assetLoader, "Legal", "Imprint", "html");
                return htmlString;
            });
        }

        /// <summary>
        /// Loads the and returns the data protection policy
        /// </summary>
        /// <returns>The data protection policy</returns>
        /// <param name="assetLoader">Asset loader.</param>
        public static Task<string> LoadDataProtection(this IAssetLoader assetLoader)
        {
            return Task.Run<string>(() =>
            {
                var htmlString = LoadLocalizedAsset(assetLoader, "Legal", "DataProtection", "html");
                return htmlString;
            });
        }

        private static string LoadLocalizedAsset(IAssetLoader assetLoader, string directoryPath, string fileNameWithoutExtension, string extension)
        {
            var cultureInfo = Thread.CurrentThread.CurrentUICulture;
            var languageSuffix = string.Empty;
            // English and the invariant culture load the unsuffixed file. Another language gets a
            // suffix only when AppResources has a resource set for it, so an unsupported culture
            // falls back to English instead of requesting a missing asset.
            if (!cultureInfo.Equals(CultureInfo.InvariantCulture) && !cultureInfo.TwoLetterISOLanguageName.Equals("en", StringComparison.InvariantCulture) && AppResources.ResourceManager.GetResourceSet(cultureInfo, false, false) != null)
            {
                // Example: with German UI culture and a German resource set this builds
                // "Legal/Eula.de.html".
                languageSuffix = "." + cultureInfo.TwoLetterISOLanguageName.ToLowerInvariant();
            }

            return assetLoader.LoadStringAsset($"{directoryPath}/{fileNameWithoutExtension}{languageSuffix}.{extension}");
        }
    }
}
