/*
 * Code-behind for a page built on Common.PageView, whose XAML is compiled and loaded when
 * constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.WebViewer
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebViewerPageView : Common.PageView
	{
		public WebViewerPageView ()
		{
			InitializeComponent ();
		}
	}
}
