// Stand-in for Mono.Android's Android.Views, Android.Widget, Android.Text(.Method): a view tree with the state the app sets, and no drawing.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Java.Lang;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Center = 17,
        Start = 8388611,
        End = 8388613
    }

    [Flags]
    public enum SoftInput
    {
        StateUnspecified = 0,
        AdjustResize = 16,
        AdjustPan = 32
    }

    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3
    }

    public class View : Java.Lang.Object
    {
        private static int nextId = 1;

        protected View()
        {
        }

        public View(Context context)
        {
            Context = context;
        }

        public event EventHandler Click;

        public event EventHandler<LongClickEventArgs> LongClick;

        public Context Context { get; protected set; }

        /// <summary>
        /// Each view gets a new id from a counter starting at 1. A library view has View.NO_ID (-1)
        /// until an id is set.
        /// </summary>
        public int Id { get; set; } = nextId++;

        public ViewStates Visibility { get; set; }

        public bool Clickable { get; set; }

        public bool LongClickable { get; set; }

        public bool Focusable { get; set; } = true;

        public bool FocusableInTouchMode { get; set; } = true;

        /// <summary>
        /// The default is a transparent ColorDrawable. A library view's background is null unless a
        /// style or theme gives one.
        /// </summary>
        public Drawable Background { get; set; } = new ColorDrawable(Color.Transparent);

        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        public ViewGroup Parent { get; internal set; }

        public void SetBackground(Drawable background) => Background = background;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        /// <summary>
        /// The view's position: its Left/Top plus its parents'.
        /// </summary>
        public void GetLocationInWindow(int[] location)
        {
            int x = 0, y = 0;
            for (var view = this; view != null; view = view.Parent)
            {
                x += view.Left;
                y += view.Top;
            }

            location[0] = x;
            location[1] = y;
        }

        /// <summary>
        /// The whole screen of the device settings (no status bar).
        /// </summary>
        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            outRect.Set(0, 0, DeviceHost.GetIntSetting("screen.width", 1080), DeviceHost.GetIntSetting("screen.height", 1920));
        }

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public bool PerformLongClick()
        {
            var args = new LongClickEventArgs(true);
            LongClick?.Invoke(this, args);
            return LongClick != null && args.Handled;
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        protected ViewGroup()
        {
        }

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public virtual void AddView(View child) => AddView(child, null);

        public virtual void AddView(View child, LayoutParams layoutParams)
        {
            // There is no check that the child already has a parent. The library throws
            // IllegalStateException there, while here the child also stays in the old parent's
            // list and its Parent moves to this group.
            child.Parent = this;
            children.Add(child);
        }

        public virtual void RemoveView(View view)
        {
            if (children.Remove(view))
            {
                view.Parent = null;
            }
        }

        public virtual void RemoveAllViews()
        {
            foreach (var child in children)
            {
                child.Parent = null;
            }

            children.Clear();
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }
    }

    public class Window : Java.Lang.Object
    {
        public SoftInput SoftInputMode { get; private set; }

        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// The device setting rotation (0, 90, 180 or 270 degrees).
        /// </summary>
        public SurfaceOrientation Rotation => (SurfaceOrientation)(DeviceHost.GetIntSetting("rotation", 0) / 90 % 4);
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    public class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Surface : Java.Lang.Object
    {
    }

    public interface IMenuItem : Android.Runtime.IJavaObject
    {
        int ItemId { get; }
    }

    /// <summary>
    /// No sensor: enabled or not, it reports no orientation change by itself.
    /// </summary>
    public abstract class OrientationEventListener : Java.Lang.Object
    {
        protected OrientationEventListener(Context context, Android.Hardware.SensorDelay rate)
        {
        }

        public bool Enabled { get; private set; }

        public void Enable() => Enabled = true;

        public void Disable() => Enabled = false;

        public abstract void OnOrientationChanged(int orientation);
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public Bitmap Bitmap { get; private set; }

        public void SetImageBitmap(Bitmap bitmap) => Bitmap = bitmap;
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public enum BufferType
        {
            Normal,
            Spannable,
            Editable
        }

        public string Text { get; set; } = string.Empty;

        public IMovementMethod MovementMethod { get; set; }

        /// <summary>
        /// Black by default. The library takes the default text color from the theme.
        /// </summary>
        public int CurrentTextColor { get; private set; } = Color.Black.ToArgb();

        public Android.Content.Res.ColorStateList TextColors => new Android.Content.Res.ColorStateList(CurrentTextColor);

        public int LinkTextColor { get; private set; }

        public int MaxLines { get; private set; } = int.MaxValue;

        public InputTypes InputType { get; set; } = InputTypes.ClassText;

        public GravityFlags Gravity { get; set; } = GravityFlags.Start;

        /// <summary>
        /// The buffer type is ignored and spans are dropped, so only the plain string is kept. The
        /// library keeps the spans, such as links, in the view's text.
        /// </summary>
        public void SetText(ICharSequence text, BufferType type) => Text = text?.ToString() ?? string.Empty;

        public void SetText(string text) => Text = text ?? string.Empty;

        public void SetTextColor(Color color) => CurrentTextColor = color.ToArgb();

        public void SetLinkTextColor(Color color) => LinkTextColor = color.ToArgb();

        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class AbsListView : ViewGroup
    {
        public AbsListView(Context context) : base(context)
        {
        }

        public event EventHandler<ScrollEventArgs> Scroll;

        /// <summary>
        /// What scrolling does: tells the Scroll handlers the first visible item.
        /// </summary>
        public void RaiseScroll(int firstVisibleItem, int visibleItemCount, int totalItemCount) =>
            Scroll?.Invoke(this, new ScrollEventArgs(this, firstVisibleItem, visibleItemCount, totalItemCount));

        public class ScrollEventArgs : EventArgs
        {
            public ScrollEventArgs(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {
                View = view;
                FirstVisibleItem = firstVisibleItem;
                VisibleItemCount = visibleItemCount;
                TotalItemCount = totalItemCount;
            }

            public AbsListView View { get; }

            public int FirstVisibleItem { get; }

            public int VisibleItemCount { get; }

            public int TotalItemCount { get; }
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context)
        {
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        TextVariationEmailAddress = 32,
        TextVariationPassword = 128
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0,
        ModeCompact = 63
    }

    public interface ISpanned : ICharSequence
    {
    }

    public class SpannedString : Java.Lang.String, ISpanned
    {
        public SpannedString(string text) : base(text)
        {
        }
    }

    /// <summary>
    /// HTML to plain text: line and paragraph tags become line breaks, other tags go, entities are decoded.
    /// </summary>
    public static class Html
    {
        public static ISpanned FromHtml(string source) => FromHtml(source, FromHtmlOptions.ModeLegacy);

        /// <summary>
        /// The flags are ignored, so ModeCompact gives the same text as ModeLegacy. The library
        /// separates block elements with one line break in compact mode and two in legacy mode.
        /// </summary>
        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
        {
            var text = Regex.Replace(source ?? string.Empty, @"\s*<br\s*/?>\s*", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s*</(p|div|h\d|li)>\s*", "\n\n", RegexOptions.IgnoreCase);
            // Link targets and styling are removed along with the tags, unlike the library, which
            // returns them as spans.
            text = Regex.Replace(text, "<[^>]+>", string.Empty);
            return new SpannedString(WebUtility.HtmlDecode(text));
        }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod : Android.Runtime.IJavaObject
    {
    }

    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static IMovementMethod Instance { get; } = new LinkMovementMethod();
    }
}
