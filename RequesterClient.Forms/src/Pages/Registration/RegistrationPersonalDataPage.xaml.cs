/*
 * Code-behind for a BasePage-derived XAML page, compiled at build time, whose constructor only
 * loads its markup.
 */
using GalaSoft.MvvmLight.Helpers;

using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RegistrationPersonalDataPage : BasePage
	{

		#region Constructor
		public RegistrationPersonalDataPage ()
		{
			InitializeComponent();
		}
		#endregion
	}
}
