/*
 * Code-behind for a list view cell whose layout comes from XAML compiled at build time.
 */
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.FileViewer
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FileListViewItemTemplate : ViewCell
    {
        public FileListViewItemTemplate()
        {
            // Builds the cell's view tree from its XAML markup.
            InitializeComponent();
        }
    }
}
