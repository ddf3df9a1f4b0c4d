/*
 * A control template whose content is defined in its XAML, which is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class MediaPageHeader : ControlTemplate
    {
        public MediaPageHeader ()
        {
            // Loads the XAML-defined content; without this call the template stays empty.
            InitializeComponent ();
        }
    }
}
