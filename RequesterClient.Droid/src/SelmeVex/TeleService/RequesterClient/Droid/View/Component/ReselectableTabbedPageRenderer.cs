/*
 * Renders ReselectableTabbedPage on Android. After the base renderer builds the native view, it
 * searches that view tree for the BottomNavigationView. It registers itself as the reselect
 * listener, so a tap on the tab that is already selected reaches the page's
 * OnCurrentPageReselected, and it makes every tab show its label. After a half-second delay it
 * measures each tab button's rectangle in dp, relative to the visible window frame, and passes the
 * array to the page.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using FFImageLoading.Extensions;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using SkiaSharp;
using System;
using System.Linq;
using System.Threading.Tasks;
using AView = Android.Views.View;

[assembly: Xamarin.Forms.ExportRenderer(typeof(ReselectableTabbedPage), typeof(SelmeVex.TeleService.RequesterClient.Droid.View.Component.ReselectableTabbedPageRenderer))]
namespace SelmeVex.TeleService.RequesterClient.Droid.View.Component
{
    public class ReselectableTabbedPageRenderer : Xamarin.Forms.Platform.Android.AppCompat.TabbedPageRenderer, Android.Support.Design.Widget.BottomNavigationView.IOnNavigationItemReselectedListener
    {
        public ReselectableTabbedPageRenderer(Android.Content.Context context) : base(context)
        {
        }

        /// <summary>
        /// A reselect is a tap on the tab that is already selected.
        /// </summary>
        public void OnNavigationItemReselected(IMenuItem item) => (Element as ReselectableTabbedPage)?.OnCurrentPageReselected();

        /// <summary>
        /// Because this is async void, any error is swallowed by the empty catch; if something
        /// fails, the tabs simply get no reselect handling or no bounds.
        /// </summary>
        protected override async void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.TabbedPage> e)
        {
            base.OnElementChanged(e);

            try
            {
                var bottomNav = FindChildOfType<Android.Support.Design.Widget.BottomNavigationView>(ViewGroup);
                if (bottomNav != null)
                {
                    bottomNav.SetOnNavigationItemReselectedListener(this);
                    bottomNav.LabelVisibilityMode = Android.Support.Design.BottomNavigation.LabelVisibilityMode.LabelVisibilityLabeled;

                    // The delay gives layout a chance to run so the tab sizes and positions are
                    // not zero; it does not guarantee that layout has finished.
                    await Task.Delay(500);

                    CalculateTabButtonBounds(bottomNav);
                }
            }
            catch (Exception)
            {
            }
        }

        void CalculateTabButtonBounds(Android.Support.Design.Widget.BottomNavigationView bottomNav)
        {
            // Treats the first child of the navigation view as the group whose children are the
            // tab buttons.
            var firstGroup = ((ViewGroup)bottomNav).GetChildAt(0) as ViewGroup;

            if (firstGroup == null)
            {
                return;
            }

            var rect = new Rect();
            GetWindowVisibleDisplayFrame(rect);

            var tabBtnBounds = new SKRect[firstGroup.ChildCount];
            for (int i = 0; i < firstGroup.ChildCount; i++)
            {
                var listTab = firstGroup.GetChildAt(i);
                var locArr = new int[2];

                listTab.GetLocationInWindow(locArr);
                // Subtracting rect.Top moves the window y into the visible frame. Example: a tab
                // at y 1800 px with rect.Top 72 gives 1728 px, which is 576 dp at a density of 3.
                tabBtnBounds[i] = SKRect.Create(locArr[0].PixelsToDp(), (locArr[1] - rect.Top).PixelsToDp(), listTab.Width.PixelsToDp(), listTab.Height.PixelsToDp());
            }

            (Element as ReselectableTabbedPage)?.InternalSetTabButtonBounds(tabBtnBounds.ToArray());
        }

        /// <summary>
        /// Searches depth-first in child order, checking each child before looking inside it, and
        /// returns the first match. It returns null for a null parent, an empty parent, or when
        /// nothing matches.
        /// </summary>
        T FindChildOfType<T>(ViewGroup parent) where T : Android.Views.View
        {
            if (parent == null || parent.ChildCount == 0)
            {
                return null;
            }

            for (int i = 0; i < parent.ChildCount; i++)
            {
                var child = parent.GetChildAt(i);
                T result = child as T;
                if (result != null)
                {
                    return result;
                }
                else if (child is ViewGroup)
                {
                    result = FindChildOfType<T>(child as ViewGroup);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            return null;
        }
    }
}
