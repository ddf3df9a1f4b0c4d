/*
 * Code-behind for a content page whose whole layout comes from its XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Login;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Login {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ForceAppUpdatePage : ContentPage {

    public ForceAppUpdatePage() : base() {
      // Builds the controls declared in the XAML; without this call the page stays empty.
      InitializeComponent();
    }
  }
}
