/*
 * Code-behind for a control template whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainScreenHeader : ControlTemplate
    {
        public MainScreenHeader()
        {
            // Loads the template's content from its paired XAML; without this call the template
            // has no content.
            InitializeComponent();
        }
    }
}
