/*
 * Code-behind for a small Grid-based view that exposes an image source, a user status and an image
 * downsample size as bindable properties, each wrapped by a CLR property that reads and writes its
 * value.
 */
using TeleService.Shared.Types;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MiniAvatar : Grid {
        /// <summary>
        /// No default value is given, so this holds null until set or bound; OneWay carries changes
        /// only from the binding source into the view.
        /// </summary>
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(
            "ImageSource", typeof(ImageSource), typeof(MiniAvatar),
            defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty OnlineStatusProperty = BindableProperty.Create(
            "OnlineStatus", typeof(UserStatus), typeof(MiniAvatar),
            defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// Defaults to 40 when nothing sets or binds it.
        /// </summary>
        public static readonly BindableProperty ImageDownsampleSizeProperty = BindableProperty.Create(
            "ImageDownsampleSize", typeof(int), typeof(MiniAvatar), 40,
            BindingMode.OneWay);

        public MiniAvatar() {
            // Builds the elements declared in the compiled XAML.
            InitializeComponent();
        }

        public UserStatus OnlineStatus {
            get => (UserStatus)GetValue(OnlineStatusProperty);
            set => SetValue(OnlineStatusProperty, value);
        }

        public ImageSource ImageSource {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public int ImageDownsampleSize {
            get => (int)GetValue(ImageDownsampleSizeProperty);
            set => SetValue(ImageDownsampleSizeProperty, value);
        }
    }
}
