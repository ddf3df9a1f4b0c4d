// Stand-in for Plugin.MediaManager.Forms' VideoView (not served here): the place on screen where CrossMediaManager.Current shows its video.
// Seam: State, the player's state while the view is on a page (the MediaManager stand-in has no picture to show).
using MediaManager.Playback;
using MediaManager.Player;
using Xamarin.Forms;

namespace MediaManager.Forms
{
    /// <summary>
    /// Shows what <see cref="CrossMediaManager.Current"/> plays; playing is started and stopped
    /// through the media manager, not through the view. While the view has a parent it follows the
    /// player's state.
    /// </summary>
    public class VideoView : View
    {
        private static readonly BindablePropertyKey StatePropertyKey =
            BindableProperty.CreateReadOnly(nameof(State), typeof(MediaPlayerState), typeof(VideoView), MediaPlayerState.Stopped);

        public static readonly BindableProperty StateProperty = StatePropertyKey.BindableProperty;

        public MediaPlayerState State => (MediaPlayerState)GetValue(StateProperty);

        protected override void OnParentSet()
        {
            base.OnParentSet();
            var mediaManager = CrossMediaManager.Current;
            mediaManager.StateChanged -= MediaManagerStateChanged;
            if (Parent != null)
            {
                mediaManager.StateChanged += MediaManagerStateChanged;
                SetValue(StatePropertyKey, mediaManager.State);
            }
        }

        /// <summary>
        /// The player raises this from any thread; the property is set on the main thread.
        /// </summary>
        private void MediaManagerStateChanged(object sender, StateChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => SetValue(StatePropertyKey, CrossMediaManager.Current.State));
        }
    }
}
