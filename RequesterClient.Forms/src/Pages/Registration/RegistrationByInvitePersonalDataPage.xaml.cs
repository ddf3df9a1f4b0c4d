/*
 * Code-behind for a PageView-based XAML page whose markup is compiled at build time.
 */
using GalaSoft.MvvmLight.Helpers;

using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RegistrationByInvitePersonalDataPage : PageView
	{
		#region Constructor
		public RegistrationByInvitePersonalDataPage ()
		{
			// Builds the controls declared in the XAML; they cannot be used before this call.
			InitializeComponent();
		}
		#endregion
	}
}
