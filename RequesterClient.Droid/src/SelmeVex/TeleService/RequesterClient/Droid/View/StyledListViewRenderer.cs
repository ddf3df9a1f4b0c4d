/*
 * Renders StyledListView and notifies it through InvokeScrolledToTop whenever scrolling brings the
 * first row back into the top visible position, passing the first item of ItemsSource. The scroll
 * handler compares the current first visible index with the last one it saw. That index is kept in
 * a field that is reset whenever a new element is attached.
 */
using Android.Content;
using Android.Widget;
using System.Collections;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XFListView = SelmeVex.TeleService.RequesterClient.Forms.Views.StyledListView;

[assembly: ExportRenderer(typeof(XFListView), typeof(SelmeVex.TeleService.RequesterClient.Droid.View.StyledListViewRenderer))]
namespace SelmeVex.TeleService.RequesterClient.Droid.View
{
    /// <inheritdoc cref="ListViewRenderer" />
    public class StyledListViewRenderer : ListViewRenderer
    {
        int lastFirstVisibleItemIndex;

        /// <inheritdoc /> 
        public StyledListViewRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc cref="OnElementChanged" />
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ListView> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                return;
            }

            lastFirstVisibleItemIndex = 0;
            // Removing before adding keeps a single subscription if OnElementChanged runs again on
            // the same control.
            Control.Scroll -= OnScroll;
            Control.Scroll += OnScroll;
        }

        /// <inheritdoc cref="ListViewRenderer.Dispose" />
        protected override void Dispose(bool disposing)
        {
            if (Control != null)
            {
                Control.Scroll -= OnScroll;
            }
            base.Dispose(disposing);
        }

        void OnScroll(object sender, global::Android.Widget.AbsListView.ScrollEventArgs args)
        {            
            // Fires only on the change to index 0: with indexes 3, 1, 0 it notifies once at 0, and
            // later scroll events at 0 do nothing because the stored index is already 0.
            if (args.FirstVisibleItem != lastFirstVisibleItemIndex && args.FirstVisibleItem == 0)
            {
                var element = Element as XFListView;

                if (element?.ItemsSource == null){ return; }
                IEnumerator enumerator = element.ItemsSource.GetEnumerator();
                // Only the first item is fetched, and an empty source gives no notification.
                if (enumerator.MoveNext()) element.InvokeScrolledToTop(enumerator.Current);        
            }

            lastFirstVisibleItemIndex = args.FirstVisibleItem;
        }
    }
}
