/*
 * Defines a ControlTemplate whose content is declared in XAML and compiled ahead of time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditablePageHeader : ControlTemplate
    {
        public EditablePageHeader()
        {
            // Loads the compiled XAML into this template; without this call the template stays
            // empty.
            InitializeComponent();
        }
    }
}
