using System;

namespace SelmeVex.TeleService.RequesterClient.Forms.Localization
{
    /// <summary>
    /// A platform culture identifier such as "en-US" or "pt_BR", split into its language part.
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            if (string.IsNullOrEmpty(platformCultureString))
            {
                throw new ArgumentException("Expected a culture identifier", nameof(platformCultureString));
            }

            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }

        public string LanguageCode { get; }
    }
}
