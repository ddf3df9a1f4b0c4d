/*
 * Tablet library start page: a PageView whose content comes from its XAML markup, compiled at
 * build time.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage.Tablet
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryInitialPageView : PageView
    {
        public LibraryInitialPageView()
        {
            // Builds the controls declared in the XAML; without this call the page stays empty.
            InitializeComponent();
        }
    }
}
