/*
 * A TabbedPage that offers a CurrentPageReselected event and stores tab button rectangles. It
 * detects and measures nothing itself: outside code calls OnCurrentPageReselected and
 * InternalSetTabButtonBounds.
 */
using SkiaSharp;
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class ReselectableTabbedPage : TabbedPage
    {
        public SKRect[] TabButtonBounds { get; private set; }

        public event EventHandler CurrentPageReselected;

        public virtual void OnCurrentPageReselected()
        {
            CurrentPageReselected?.Invoke(this, EventArgs.Empty);
        }

        public void InternalSetTabButtonBounds(SKRect[] tabButtonBounds)
        {
            TabButtonBounds = tabButtonBounds;
        }
    }
}
