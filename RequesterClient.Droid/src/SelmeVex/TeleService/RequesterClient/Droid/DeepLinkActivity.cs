/*
 * Declares an invisible, history-less Android activity that receives links with the rfremote URI
 * scheme from browsers and other apps, and hands them to the shared deep-link base with
 * SplashScreen as its splash screen type.
 */
namespace SelmeVex.TeleService.RequesterClient.Droid
{
  using System;
  using Android.App;
  using Remote.Core.Droid.DeepLink;

  [Activity(
    Name = "com.selmevex.remote.DeepLinkActivity",
    NoHistory = true,
    ExcludeFromRecents = true,
    Theme = "@android:style/Theme.NoDisplay")]

  [IntentFilter(new[] { Android.Content.Intent.ActionView },
    Categories = new[]
    {
        Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable
    },
    DataScheme = "rfremote",
    Icon = "@drawable/logo_color",
    Label = "@string/app_name")]
  public class DeepLinkActivity : BaseDeepLinkActivity
  {
    /// <inheritdoc />
    public override Type SplashScreenType => typeof(SplashScreen);
  }
}
