/*
 * Shows the ended-call page and stops the device back button from leaving it.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.CallHandling
{
    public partial class EndedCallPage : BasePage
    {
        public EndedCallPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page is not popped.
            return true;
        }
    }
}
