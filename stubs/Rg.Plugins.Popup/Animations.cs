// Stand-in for Rg.Plugins.Popup's animations (not served here): the settings a popup page is given for its way in and out.
// Seam: none; nothing is played here, a device stand-in may read PopupPage.Animation.
using Rg.Plugins.Popup.Enums;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Animations
{
    /// <summary>
    /// Duration in milliseconds and easing of the way in and of the way out.
    /// </summary>
    public abstract class BaseAnimation
    {
        public uint DurationIn { get; set; } = 200;

        public uint DurationOut { get; set; } = 200;

        public Easing EasingIn { get; set; } = Easing.Linear;

        public Easing EasingOut { get; set; } = Easing.Linear;
    }

    /// <summary>
    /// Fades the content in and out; with <see cref="HasBackgroundAnimation"/> the dimmed
    /// background fades too.
    /// </summary>
    public class FadeAnimation : BaseAnimation
    {
        public bool HasBackgroundAnimation { get; set; } = true;
    }

    /// <summary>
    /// Moves the content in from, and out to, a side of the screen.
    /// </summary>
    public class MoveAnimation : FadeAnimation
    {
        public MoveAnimationOptions PositionIn { get; set; } = MoveAnimationOptions.Bottom;

        public MoveAnimationOptions PositionOut { get; set; } = MoveAnimationOptions.Bottom;
    }
}

namespace Rg.Plugins.Popup.Enums
{
    /// <summary>
    /// The side of the screen a <see cref="Animations.MoveAnimation"/> comes from or goes to.
    /// </summary>
    public enum MoveAnimationOptions
    {
        Left,
        Right,
        Bottom
    }
}
