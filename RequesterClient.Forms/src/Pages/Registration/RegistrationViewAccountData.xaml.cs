/*
 * A StackLayout built from compiled XAML that exposes a bindable SubmitButtonTitle string, empty
 * by default.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationViewAccountData : StackLayout
    {
        /// <summary>
        /// Uses one-way as the default binding mode, so values flow from the source to this view
        /// unless a binding chooses another mode.
        /// </summary>
        public static readonly BindableProperty SubmitButtonTitleProperty =
            BindableProperty.Create(nameof(SubmitButtonTitle), typeof(string), typeof(RegistrationViewAccountData), string.Empty, BindingMode.OneWay);

        public string SubmitButtonTitle
        {
            // Reads and writes go through the bindable property store, so values set directly and
            // values set by bindings share one storage.
            get => (string)GetValue(SubmitButtonTitleProperty);
            set => SetValue(SubmitButtonTitleProperty, value);
        }

        public RegistrationViewAccountData()
        {
            // Builds the child elements declared in the matching XAML.
            InitializeComponent();
        }
    }
}
