/*
 * Code-behind for a Xamarin.Forms Grid whose content is declared in its XAML markup.
 */
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
	public partial class ProfilePageAvatar : Grid
	{
		public ProfilePageAvatar()
		{
			// Builds the children declared in XAML; without this call the grid stays empty.
			InitializeComponent();
		}
	}
}
