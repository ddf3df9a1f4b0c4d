/*
 * Code-behind for a ViewCell whose whole layout comes from its XAML, compiled at build time; it
 * adds no logic of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatViewHeaderTemplate : ViewCell
	{
		public ChatViewHeaderTemplate ()
		{
			// Builds the cell's content from the XAML; without this call the cell shows nothing.
			InitializeComponent ();
		}
	}
}
