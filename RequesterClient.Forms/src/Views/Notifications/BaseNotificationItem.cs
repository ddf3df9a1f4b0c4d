/*
 * Abstract Grid that serves as a notification row whose height comes from a subclass. The
 * constructor starts it at full height, while ShowAnimated and CloseAnimated tween HeightRequest
 * between zero and that height over 250 ms and finish when the animation ends. Subclasses hook
 * OnClicked and OnCloseClicked to their own controls, which re-raise Clicked and CloseClicked with
 * the item as sender.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Notifications
{
    public abstract class BaseNotificationItem : Grid
    {
        #region Constructors

        protected BaseNotificationItem()
        {
            Opacity = 0.9;
            HeightRequest = NotificationItemHeight;
            RowSpacing = 0;
            ColumnSpacing = 0;
            VerticalOptions = LayoutOptions.Start;
            Margin = new Thickness(0, 0, 0, 5);
        }

        #endregion

        #region Events

        public event EventHandler Clicked;
        public event EventHandler CloseClicked;

        #endregion

        #region Properties

        /// <summary>
        /// Read in the base constructor, so an override must not rely on values assigned in a
        /// subclass constructor body.
        /// </summary>
        protected abstract double NotificationItemHeight { get; }

        #endregion

        #region Methods

        public virtual async Task ShowAnimated()
        { 
            // The task completes with the finished callback's second argument, which is true when
            // the animation was cancelled.
            var tcs = new TaskCompletionSource<bool>();

            new Animation(height => HeightRequest = height,
                          0,
                          NotificationItemHeight,
                          Easing.SpringIn,
                          null)
               .Commit(this,
                       "showAnimation",
                       length: 250,
                       rate: 16,
                       finished: (arg1,
                                  arg2) => tcs.TrySetResult(arg2)
                );
            
            await tcs.Task;
        }

        public virtual async Task CloseAnimated()
        {
            var tcs = new TaskCompletionSource<bool>();

            // Starts from full height, so an item still growing jumps to full height before
            // shrinking.
            new Animation(obj => HeightRequest = obj,
                          NotificationItemHeight,
                          0,
                          Easing.SpringOut,
                          null)
               .Commit(this,
                       "closeAnimation",
                       length: 250,
                       rate: 16,
                       finished: (arg1,
                                  arg2) => tcs.TrySetResult(arg2)
                );
            
            await tcs.Task;
        }

        protected void OnClicked(Object sender, EventArgs e)
        {
            Clicked?.Invoke(this, new EventArgs());
        }

        protected void OnCloseClicked(Object sender, EventArgs e)
        {
            CloseClicked?.Invoke(this, new EventArgs());
        }

        #endregion
    }
}
