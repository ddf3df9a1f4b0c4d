/*
 * A resource dictionary whose entries come from its compiled XAML markup when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LabelStyles : ResourceDictionary
	{
		public LabelStyles ()
		{
			// Loads the markup's resources into this dictionary; without this call it stays empty.
			this.InitializeComponent();
		}
	}
}
