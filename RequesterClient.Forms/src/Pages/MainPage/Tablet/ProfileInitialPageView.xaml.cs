/*
 * Code-behind for a PageView subclass whose layout is defined in XAML.
 */
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage.Tablet {
  public partial class ProfileInitialPageView : Common.PageView {

    public ProfileInitialPageView() : base() {
      // Runs after the base constructor, so base setup finishes before the markup loads.
      InitializeComponent();
    }
  }
}
