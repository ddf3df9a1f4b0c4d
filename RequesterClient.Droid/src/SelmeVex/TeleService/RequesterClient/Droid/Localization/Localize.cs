using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Forms.Localization;
using Xamarin.Forms;
using ILocalize = SelmeVex.TeleService.RequesterClient.Forms.Localization.ILocalize;

namespace SelmeVex.TeleService.RequesterClient.Droid.Localization
{
    /// <summary>
    /// Maps the Java default locale to a .NET CultureInfo and applies cultures to the current
    /// thread.
    /// </summary>
    public class Localize : ILocalize
    {
        private const string DefaultLanguage = "en";

        private CultureInfo cultureInfo;

        /// <summary>
        /// A null culture leaves the thread cultures unchanged.
        /// </summary>
        public void SetLocale(CultureInfo ci)
        {
            if (ci == null)
            {
                return;
            }

            // Only the calling thread changes. Other threads keep their cultures.
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            var netLanguage = DefaultLanguage;
            // Java formats locales as "en_US", while .NET expects "en-US".
            netLanguage = AndroidToDotnetLanguage(Java.Util.Locale.Default.ToString().Replace("_", "-"));

            cultureInfo = null;
            // There are three attempts: the full tag, then the language part alone, then English.
            // An unsupported "xx-YY" tries "xx" and then "en".
            try
            {
                cultureInfo = new CultureInfo(netLanguage);
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    var fallback = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
                    cultureInfo = new CultureInfo(fallback);
                }
                catch (CultureNotFoundException)
                {
                    cultureInfo = new CultureInfo(DefaultLanguage);
                }
            }

            return cultureInfo;
        }

        // https://msdn.microsoft.com/en-us/library/ee825488(v=cs.20).aspx
        // DotNet language codes are "languagecode2-country/regioncode2".
        // - language code2 is the two letter language code from ISO 639-1
        // - region code2 is the two letter country code from ISO 3166
        //
        // https://developer.android.com/reference/java/util/Locale.html
        // Android uses Java Locale. Since Android 5 (Lollipop), it uses language tags as defined by BCP 47.
        // Android language strings are a language code, optionally followed by - and a suffix.
        // - language code is the two or three letter language code from ISO 639
        // - suffix can be the region code2 from ISO 3166 or something else

        private static string AndroidToDotnetLanguage(string androidLanguage)
        {
            var netLanguage = androidLanguage;
            // certain languages need to be converted to CultureInfo equivalent
            switch (androidLanguage)
            {
                // Only these exact tags are remapped. Any other tag is passed through unchanged.
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                case "in-ID":  // "Indonesian (Indonesia)" has different code in  .NET
                    netLanguage = "id-ID"; // correct code for .NET
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }

            return netLanguage;
        }

        private static string ToDotnetFallbackLanguage(PlatformCulture platformCulture)
        {
            var netLanguage = platformCulture.LanguageCode; // use the first part of the identifier (two chars, usually);

            switch (platformCulture.LanguageCode)
            {
                // This is reached for "gsw" tags other than "gsw-CH", which the mapping above does
                // not cover.
                case "gsw":
                    netLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
                    break;
            }

            return netLanguage;
        }
    }
}
