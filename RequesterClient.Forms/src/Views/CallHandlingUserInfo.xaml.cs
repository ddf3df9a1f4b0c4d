/*
 * A reusable view that shows two texts and a set of images, each held in a bindable property so a
 * parent page can set or bind them in XAML.
 */
using System.Collections;
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CallHandlingUserInfo : ContentView
    {
        /// <summary>
        /// No default value or change callback is given, so MainText starts as null.
        /// </summary>
        public static readonly BindableProperty MainTextProperty = BindableProperty.Create(
            "MainText",
            typeof(string),
            typeof(CallHandlingUserInfo)
        );

        public static readonly BindableProperty SubTextProperty = BindableProperty.Create(
            "SubText",
            typeof(string),
            typeof(CallHandlingUserInfo)
        );

        /// <summary>
        /// The non-generic IEnumerable type accepts any list or array, and the default is null.
        /// </summary>
        public static readonly BindableProperty ImagesProperty = BindableProperty.Create(
            "Images",
            typeof(IEnumerable),
            typeof(CallHandlingUserInfo)
        );

        public string MainText
        {
            get => (string)GetValue(MainTextProperty);
            set => SetValue(MainTextProperty, value);
        }

        public string SubText
        {
            get => (string)GetValue(SubTextProperty);
            set => SetValue(SubTextProperty, value);
        }

        /// <summary>
        /// Reading and writing through GetValue and SetValue lets bindings observe each change.
        /// </summary>
        public IEnumerable Images
        {
            get => (IEnumerable)GetValue(ImagesProperty);
            set => SetValue(ImagesProperty, value);
        }

        /// <summary>
        /// Builds the child controls from the compiled XAML layout.
        /// </summary>
        public CallHandlingUserInfo() => InitializeComponent();
    }
}
