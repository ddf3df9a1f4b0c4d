/*
 * Code-behind for the incident list page that wires up the XAML-defined list after loading and
 * adjusts behaviour by platform and device idiom, clearing list selection on phones.
 */
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp;
using TeleService.Shared.Permissions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentListPageView : PageView
    {
        public IncidentListPageView()
        {
            // Must run first, because the named elements used below are assigned here.
            InitializeComponent();
            incidentListView.ItemTapped += ListViewOnItemTapped;
            
            // workaround on android phones: hide the contact button while the search field is expanded
            if (Device.RuntimePlatform == Device.Android && Device.Idiom == TargetIdiom.Phone)
            {
                // If the resource key is absent or is not a DataTrigger, nothing is attached and
                // the button keeps its default behaviour.
                if (RootGrid.Resources.TryGetValue("AndroidWorkaroundTrigger", out var style) && style is DataTrigger trigger)
                {
                    ContactExpertButton.Triggers.Add(trigger);
                }
            }
        }

        private void ListViewOnItemTapped(object sender, ItemTappedEventArgs itemTappedEventArgs)
        {
           // On phones the tapped row is deselected so it does not stay highlighted; on other
           // idioms the selection is kept.
           if (sender is ListView listView && Device.Idiom == TargetIdiom.Phone)
                listView.SelectedItem = null;
        }
    }
}
