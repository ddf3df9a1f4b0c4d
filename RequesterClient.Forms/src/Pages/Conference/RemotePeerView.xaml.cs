/*
 * A Grid whose children are declared in its paired XAML file, which is compiled at build time
 * rather than parsed at run time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RemotePeerView : Grid
	{
		public RemotePeerView()
		{
			// Builds the children declared in the XAML; without this call the grid stays empty.
			InitializeComponent();
		}
	}
}
