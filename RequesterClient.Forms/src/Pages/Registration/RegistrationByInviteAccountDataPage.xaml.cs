/*
 * Code-behind for a registration page deriving from PageView, not BasePage; the constructor only
 * loads its XAML layout.
 */
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    public partial class RegistrationByInviteAccountDataPage : PageView
    {
        public RegistrationByInviteAccountDataPage()
        {
            // Builds the content declared in the matching XAML file.
            InitializeComponent();
        }
    }
}
