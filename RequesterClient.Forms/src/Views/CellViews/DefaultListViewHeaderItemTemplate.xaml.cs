/*
 * Defines a list-view header cell whose layout comes from its paired XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.CellViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultListViewHeaderItemTemplate : ViewCell
    {
        public DefaultListViewHeaderItemTemplate()
        {
            // Builds the XAML-declared content; the cell stays empty without this call.
            InitializeComponent();
        }
    }
}
