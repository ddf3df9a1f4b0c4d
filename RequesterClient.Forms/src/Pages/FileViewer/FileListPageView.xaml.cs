/*
 * Code-behind for a file list page that, on tablets only, clears the list's selection after each
 * tap so no row stays selected.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.FileViewer
{
    public partial class FileListPageView : PageView
    {
        public FileListPageView()
        {
            InitializeComponent();

            // The tap handler is attached only on tablets, so on other devices a tapped row keeps
            // its selection.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                fileListView.ItemTapped += OnItemTapped;
            }
        }

        private void OnItemTapped(object sender, ItemTappedEventArgs itemTappedEventArgs)
        {
            if (sender is ListView listView)
            {
                // Setting the selection to null removes the row's selected state.
                listView.SelectedItem = null;
            }
        }
    }
}
