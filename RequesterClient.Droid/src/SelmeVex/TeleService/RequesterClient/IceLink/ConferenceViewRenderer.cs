/*
 * Renders a ConferenceView by showing its wrapped Android view as the native control, and detaches
 * that view again on disposal.
 */
namespace SelmeVex.TeleService.RequesterClient.IceLink
{
  using System;
  using Android.Content;
  using Android.Views;
  using Xamarin.Forms.Platform.Android;

  public class ConferenceViewRenderer : ViewRenderer<ConferenceView, View>
  {
    public ConferenceViewRenderer(Context context) : base(context)
    {
    }

    protected override void OnElementChanged(ElementChangedEventArgs<ConferenceView> e)
    {
      base.OnElementChanged(e);

      if (e.NewElement?.NativeView != null)
        base.SetNativeControl(e.NewElement.NativeView);
    }

    protected override void Dispose(bool disposing)
    {
      try
      {
        if (disposing)
        {
          // Detaching the wrapped view and swapping in an empty placeholder means the base
          // disposal works on the placeholder and leaves the wrapped view usable. A renderer that
          // is already disposed raises ObjectDisposedException, which is ignored.
          RemoveView(Control);
          SetNativeControl(new View(Context));
        }

        base.Dispose(disposing);
      }
      catch (ObjectDisposedException)
      {
      }
    }
  }
}
