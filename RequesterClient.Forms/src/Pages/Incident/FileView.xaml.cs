/*
 * Code-behind for a Xamarin.Forms content view whose layout is defined in build-compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FileView : ContentView
    {
        public FileView()
        {
            // Builds the XAML-declared child elements; without this call the view shows nothing.
            InitializeComponent();
        }
    }
}
