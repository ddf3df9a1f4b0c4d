/*
 * Defines a list view cell whose content is declared in its companion XAML markup.
 */
namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class IncidentListviewItemTemplate : ViewCell
    {
        public IncidentListviewItemTemplate()
        {
            // Loads that XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
