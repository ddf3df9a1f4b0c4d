/*
 * Page class whose constructor only builds its XAML-declared user interface.
 */
namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Login
{
public partial class SafetyInstructionPage : global::SelmeVex.TeleService.RequesterClient.Forms.Pages.Common.BasePage
{
	public SafetyInstructionPage ()
	{
		// Named XAML elements stay null until this call.
		InitializeComponent ();
	}
}
}
