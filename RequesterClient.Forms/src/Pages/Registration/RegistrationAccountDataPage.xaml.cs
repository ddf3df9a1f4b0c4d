/*
 * Code-behind for a BasePage registration page; the constructor only loads its XAML layout.
 */
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    public partial class RegistrationAccountDataPage : BasePage
    {
        public RegistrationAccountDataPage()
        {
            // Named XAML elements stay null until this runs.
            InitializeComponent();
        }
    }
}
