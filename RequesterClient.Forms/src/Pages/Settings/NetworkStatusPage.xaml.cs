/*
 * Code-behind for a page derived from Common.PageView, with its XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NetworkStatusPage : Common.PageView
    {
        public NetworkStatusPage ()
        {
            // Builds the XAML layout; named elements stay null until this call has run.
            InitializeComponent ();
        }
    }
}
