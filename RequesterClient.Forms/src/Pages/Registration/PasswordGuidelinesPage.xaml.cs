/*
 * Code-behind for a registration page that does nothing beyond loading its compiled XAML layout on
 * top of BasePage.
 */
using FFImageLoading.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordGuidelinesPage : BasePage
    {
        public PasswordGuidelinesPage()
        {
            // Builds the controls declared in the XAML; without this call the page renders empty.
            InitializeComponent();
        }
    }
}
