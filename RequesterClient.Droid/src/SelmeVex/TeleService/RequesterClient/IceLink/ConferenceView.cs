/*
 * A Forms view that only carries an existing Android view for its renderer to display.
 */
namespace SelmeVex.TeleService.RequesterClient.IceLink
{
  using Xamarin.Forms;

  public class ConferenceView : View
  {
    public Android.Views.View NativeView { get; }

    public ConferenceView(Android.Views.View view)
    {
      NativeView = view;
    }
  }
}
