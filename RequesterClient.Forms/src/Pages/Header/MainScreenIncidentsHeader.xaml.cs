/*
 * Supplies a Xamarin.Forms control template whose content is declared in the paired XAML markup.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainScreenIncidentsHeader : ControlTemplate
    {
        public MainScreenIncidentsHeader()
        {
            // Builds the template's content from the XAML, so it must run before the template is
            // used.
            InitializeComponent();
        }
    }
}
