/*
 * Code-behind for a page that displays a ZXing barcode, choosing the barcode's rendered size from
 * the device idiom once the XAML is loaded.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile.PairWithGlasses
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PairWithGlassesPageView : PageView
	{
		public PairWithGlassesPageView()
		{
			InitializeComponent();
			// Runs after InitializeComponent, which creates BarCodeView; desktop gets a 2000x2000
			// image and every other idiom gets 500x500.
			BarCodeView.BarcodeOptions = Device.Idiom == TargetIdiom.Desktop 
				? new ZXing.Common.EncodingOptions{Height = 2000, Width = 2000}
				: new ZXing.Common.EncodingOptions{Height = 500, Width = 500};
		}
	}
}
