/*
 * Code-behind for a XAML control template compiled at build time and loaded when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultHeader : ControlTemplate
    {
        
        public DefaultHeader()
        {
            // Builds the template's content from its XAML markup.
            InitializeComponent();
        }
    }
}
