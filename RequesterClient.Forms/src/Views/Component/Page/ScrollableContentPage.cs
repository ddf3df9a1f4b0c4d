/*
 * Base page whose content is a vertical ScrollView created in the constructor; subclasses fill it
 * through the ScrollView property and must implement Dispose.
 */
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component.Page
{
    public abstract class ScrollableContentPage : ContentPage, IDisposable
    {
        protected ScrollableContentPage()
        {
            ScrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Content = ScrollView;
        }

        /// <summary>
        /// Getter only, so the page keeps the same ScrollView for its whole life.
        /// </summary>
        protected ScrollView ScrollView { get; }

        public abstract void Dispose();
    }
}
