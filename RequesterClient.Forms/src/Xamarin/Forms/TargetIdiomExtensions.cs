/*
 * Adds an extension test that is true only for the Desktop or Tablet idiom.
 */
namespace Xamarin.Forms
{
    public static class TargetIdiomExtensions
    {
        public static bool IsDesktopOrTablet(this TargetIdiom idiom)
        {
            return idiom == TargetIdiom.Desktop || idiom == TargetIdiom.Tablet;
        }
    }
}
