using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Localization
{
    /// <summary>
    /// Platform access to the device's culture.
    /// </summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        void SetLocale(CultureInfo ci);
    }
}
