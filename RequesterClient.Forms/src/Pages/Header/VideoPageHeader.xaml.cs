/*
 * A control template whose content is declared in the matching XAML markup.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    public partial class VideoPageHeader
        : ControlTemplate
    {
        public VideoPageHeader()
        {
            // Loads the XAML-declared content; without this call it is never applied.
            InitializeComponent();
        }
    }
}
