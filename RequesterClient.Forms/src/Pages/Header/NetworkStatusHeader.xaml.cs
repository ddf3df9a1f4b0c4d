/*
 * Code-behind for a compiled XAML control template whose content comes entirely from its markup.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NetworkStatusHeader : ControlTemplate
    {
        public NetworkStatusHeader()
        {
            // Builds the template's elements from the markup; without this call the template stays
            // empty.
            InitializeComponent();
        }

    }
}
