/*
 * Code-behind for a reusable control template whose XAML markup is compiled at build time rather
 * than parsed at runtime.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CenteredPageTemplate : ControlTemplate
    {
        #region constructors and destructors

        public CenteredPageTemplate()
        {
            // Loads the template's XAML-defined content into this instance.
            InitializeComponent();
        }

        #endregion
    }
}
