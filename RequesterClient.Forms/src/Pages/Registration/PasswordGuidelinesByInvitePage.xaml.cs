/*
 * Code-behind for a registration page reached by invite; it only builds the layout from its XAML,
 * which is compiled at build time.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordGuidelinesByInvitePage : PageView
    {
        public PasswordGuidelinesByInvitePage()
        {
            InitializeComponent();
        }
    }
}
