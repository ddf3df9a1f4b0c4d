/*
 * Defines a control template whose content is built from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentDetailHeader : ControlTemplate
	{
		public IncidentDetailHeader()
		{
			// Builds the template's content from the paired XAML markup.
			InitializeComponent();
		}
    }
}
