// Stand-in for the Android Support libraries' bindings (Xamarin.Android.Support.v4/.v7.AppCompat/.Design): the types Remote.Core.Droid and RequesterClient.Droid use.
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Ignores the context's theme. On API 23 and later the library uses Context.GetColor,
        /// which applies it.
        /// </summary>
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);
    }

    public class FileProvider : Java.Lang.Object
    {
        /// <summary>
        /// content://authority/files/name for a file in the app's files folder, else content://authority/root/path.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // Outside the files folder a file gets a root path and nothing throws. The library
            // instead maps the roots declared in the provider's XML paths meta-data, and throws
            // IllegalArgumentException for a file outside all of them.
            var filesDir = context.FilesDir.AbsolutePath.TrimEnd('/') + "/";
            var path = file.AbsolutePath;
            return Android.Net.Uri.Parse(path.StartsWith(filesDir)
                ? $"content://{authority}/files/{Uri.EscapeDataString(path.Substring(filesDir.Length)).Replace("%2F", "/")}"
                : $"content://{authority}/root{path}");
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ShareCompat
    {
        public class IntentBuilder : Java.Lang.Object
        {
            private IntentBuilder()
            {
                Intent = new Intent(Intent.ActionSend);
            }

            public Intent Intent { get; }

            /// <summary>
            /// The activity is ignored. The library's From also puts the calling package and
            /// activity into the intent's extras.
            /// </summary>
            public static IntentBuilder From(Activity launchingActivity) => new IntentBuilder();

            public IntentBuilder SetStream(Android.Net.Uri streamUri)
            {
                Intent.PutExtra(Intent.ExtraStream, streamUri);
                return this;
            }
        }
    }

    public static class NotificationCompat
    {
        public const string CategoryCall = "call";
        public const string CategoryEvent = "event";
        public const string CategoryMessage = "msg";

        public class Action : Notification.Action
        {
            public Action(int icon, string title, PendingIntent intent) : base(icon, title, intent)
            {
            }
        }

        /// <summary>
        /// Collects the settings into an <see cref="Notification"/>.
        /// </summary>
        public class Builder : Java.Lang.Object
        {
            private readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetSmallIcon(int icon) => Set(n => n.SmallIcon = icon);

            public Builder SetLargeIcon(Bitmap icon) => Set(n => n.LargeIcon = icon);

            public Builder SetContentTitle(string title) => Set(n => n.Title = title);

            public Builder SetContentText(string text) => Set(n => n.Text = text);

            public Builder SetAutoCancel(bool autoCancel) => Set(n => n.AutoCancel = autoCancel);

            public Builder SetOngoing(bool ongoing) => Set(n => n.Ongoing = ongoing);

            public Builder SetCategory(string category) => Set(n => n.Category = category);

            public Builder SetContentIntent(PendingIntent intent) => Set(n => n.ContentIntent = intent);

            public Builder SetColor(int argb) => Set(n => n.Color = argb);

            public Builder SetPriority(int priority) => Set(n => n.Priority = priority);

            public Builder SetDefaults(int defaults) => Set(n => n.Defaults = defaults);

            public Builder SetNumber(int number) => Set(n => n.Number = number);

            public Builder SetBadgeIconType(int icon) => Set(n => n.BadgeIconType = icon);

            public Builder AddAction(Action action) => Set(n => n.Actions.Add(action));

            public Notification Build()
            {
                var built = new Notification
                {
                    ChannelId = notification.ChannelId, Title = notification.Title, Text = notification.Text, Category = notification.Category,
                    SmallIcon = notification.SmallIcon, LargeIcon = notification.LargeIcon, Color = notification.Color, Priority = notification.Priority,
                    Defaults = notification.Defaults, Number = notification.Number, BadgeIconType = notification.BadgeIconType,
                    AutoCancel = notification.AutoCancel, Ongoing = notification.Ongoing, ContentIntent = notification.ContentIntent
                };
                built.Actions.AddRange(notification.Actions);
                return built;
            }

            private Builder Set(System.Action<Notification> set)
            {
                set(notification);
                return this;
            }
        }
    }

    public class FragmentActivity : Activity
    {
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
    }
}

namespace Android.Support.V7.Widget
{
    public class AppCompatButton : Android.Widget.Button
    {
        public AppCompatButton(Context context) : base(context)
        {
        }
    }
}

namespace Android.Support.Design.BottomNavigation
{
    public enum LabelVisibilityMode
    {
        LabelVisibilityAuto = -1,
        LabelVisibilitySelected = 0,
        LabelVisibilityLabeled = 1,
        LabelVisibilityUnlabeled = 2
    }
}

namespace Android.Support.Design.Widget
{
    using Android.Support.Design.BottomNavigation;

    /// <summary>
    /// The tab bar: its first child holds one view per tab. <see cref="Reselect"/> is what tapping the selected tab does.
    /// </summary>
    public class BottomNavigationView : Android.Widget.FrameLayout
    {
        private IOnNavigationItemReselectedListener reselectedListener;

        public BottomNavigationView(Context context) : base(context)
        {
        }

        public LabelVisibilityMode LabelVisibilityMode { get; set; } = LabelVisibilityMode.LabelVisibilityAuto;

        public void SetOnNavigationItemReselectedListener(IOnNavigationItemReselectedListener listener) => reselectedListener = listener;

        /// <summary>
        /// With no menu or selection here, the listener runs only through this call. The library
        /// calls it when the user taps the tab that is already selected.
        /// </summary>
        public void Reselect(IMenuItem item) => reselectedListener?.OnNavigationItemReselected(item);

        public interface IOnNavigationItemReselectedListener : Android.Runtime.IJavaObject
        {
            void OnNavigationItemReselected(IMenuItem item);
        }
    }
}
