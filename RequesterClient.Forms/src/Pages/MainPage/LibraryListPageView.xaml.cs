/*
 * A XAML-compiled page that inherits FileListPageView and adds only the loading of its own markup.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.FileViewer;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LibraryListPageView : FileListPageView
    {

        public LibraryListPageView()
        {
            // Builds the controls declared in the paired XAML file.
            InitializeComponent();
        }
    }
}
