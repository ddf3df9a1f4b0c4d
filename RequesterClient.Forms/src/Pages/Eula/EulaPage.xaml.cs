/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled at build time.
 */
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Eula
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EulaPage : Common.BasePage
    {
        public EulaPage()
        {
            // Builds the controls declared in this page's XAML.
            InitializeComponent();
        }
    }
}
