/*
 * Code-behind for a page built on the shared PageView base, whose layout comes from XAML compiled
 * at build time.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Debug
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DebugPageView : PageView
    {
        public DebugPageView()
        {
            // Creates the XAML-defined elements, so any code that uses named elements must run
            // after this call.
            InitializeComponent();
        }
    }
}
