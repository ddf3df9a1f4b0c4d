/*
 * Code-behind for a contact list page: once the XAML is loaded it hooks the list's tap event, and
 * on phones clears the tapped row's selection.
 */
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactListPageView
    {
        public ContactListPageView()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which creates contactListView.
            contactListView.ItemTapped += ListViewOnItemTapped;
        }

        private void ListViewOnItemTapped(object sender, ItemTappedEventArgs itemTappedEventArgs)
        {
            var listView = sender as ListView;
            if (listView == null)
            {
                return;
            }

            // On tablets and other idioms the selection is kept.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                listView.SelectedItem = null;
            }
        }
    }
}
