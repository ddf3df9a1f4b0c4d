/*
 * Defines a Xamarin.Forms control template whose content comes entirely from its paired XAML
 * markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header.Tablet
{
    public partial class IncidentListHeader : Xamarin.Forms.ControlTemplate
    {
        public IncidentListHeader()
        {
            // Loads that XAML; without this call the template would have no content.
            InitializeComponent();
        }
    }
}
