/*
 * Code-behind for a scrolling view whose content is declared in XAML that is compiled at build
 * time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PeerDataView : ScrollView
    {

        public PeerDataView()
        {
            // Creates the elements declared in the XAML, so this call must come before any code
            // that uses them.
            InitializeComponent();
        }

    }
}
