/*
 * Code-behind for a Xamarin.Forms control template, whose layout is declared in the paired XAML.
 */
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header.Tablet
{
    public partial class MainScreenHeader : ControlTemplate
    {
		#region constructor

		public MainScreenHeader()
        {
            // Loads that XAML; without this call the template has no content.
            InitializeComponent();
        }

        #endregion
    }
}
