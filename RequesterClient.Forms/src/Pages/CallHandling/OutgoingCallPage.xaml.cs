/*
 * Outgoing call page that loads its XAML layout and keeps the device back button from leaving it.
 */
namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.CallHandling
{
	using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

	public partial class OutgoingCallPage : BasePage
	{
		public OutgoingCallPage()
		{
			InitializeComponent();
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true tells Xamarin.Forms the press is handled, so the page is not popped.
			return true;
		}
	}
}
