/*
 * Code-behind for a Common.PageView page whose only work is loading its XAML layout.
 */
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile.ChangePassword
{
	public partial class ChangePasswordPageView : Common.PageView
    {
		public ChangePasswordPageView ()
		{
			// Generated method that builds the controls declared in the page's XAML markup.
			InitializeComponent ();
		}
	}
}
