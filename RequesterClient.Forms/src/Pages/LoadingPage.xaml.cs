using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Loading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages
{
    /// <summary>
    /// The first page of the app, shown while the app initializes and connects; navigation
    /// replaces it. It shows a note while the local database is being updated.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPage : ContentPage
    {
        public LoadingPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (BindingContext is LoadingViewModel viewModel)
            {
                await viewModel.InitializeAsync();
            }
        }
    }
}
