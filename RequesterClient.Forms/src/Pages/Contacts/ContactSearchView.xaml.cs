/*
 * Caps the search bar's text entry at 100 characters by trimming excess input whenever its text
 * changes.
 */
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Contacts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactSearchView : ContentView
    {
        private const int TextLimit = 100;

        public ContactSearchView()
        {
            InitializeComponent();

            SearchBar.TextEntry.TextChanged += (sender, args) =>
            {
                var entry = sender as Entry;
                var text = entry?.Text;

                if (text == null || text.Length <= TextLimit) return;
                // Only the last character is removed, so typing a 101st character drops it.
                // Assigning Text raises TextChanged again, which repeats the trim until the length
                // is 100.
                text = text.Remove(text.Length - 1);
                entry.Text = text;
            };
        }
    }
}
