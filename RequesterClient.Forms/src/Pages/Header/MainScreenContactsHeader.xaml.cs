/*
 * Code-behind for a Xamarin.Forms control template whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainScreenContactsHeader : ControlTemplate
    {
        public MainScreenContactsHeader()
        {
            // Loads the template's content from that compiled XAML.
            InitializeComponent();
        }
    }
}
