/*
 * Shows the items of BindableLayout.ItemsSource side by side as 32-unit MiniAvatar views. The
 * Spacing of -8 makes each avatar overlap its neighbour by 8 units. The template binds
 * ProfileImage and UserStatus by path, so any item with those properties can be shown. The whole
 * row has one tap recognizer bound to Command, so a tap anywhere on it runs the command with a
 * null parameter.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    /// <summary>
    /// A horizontal row of small avatars, one MiniAvatar per AvatarModel of
    /// BindableLayout.ItemsSource, slightly overlapping. Tapping the row runs Command.
    /// </summary>
    public class MiniAvatarList : StackLayout
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MiniAvatarList));

        public MiniAvatarList()
        {
            Orientation = StackOrientation.Horizontal;
            Spacing = -8;
            VerticalOptions = LayoutOptions.Center;

            BindableLayout.SetItemTemplate(this, new DataTemplate(() =>
            {
                var avatar = new MiniAvatar
                {
                    WidthRequest = 32,
                    HeightRequest = 32,
                    ImageDownsampleSize = 32
                };
                avatar.SetBinding(MiniAvatar.ImageSourceProperty, "ProfileImage");
                avatar.SetBinding(MiniAvatar.OnlineStatusProperty, "UserStatus");
                return avatar;
            }));

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(Command), source: this));
            GestureRecognizers.Add(tap);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
    }
}
