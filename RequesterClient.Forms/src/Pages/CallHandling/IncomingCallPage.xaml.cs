/*
 * Incoming-call page that loads its XAML layout and keeps the user on the page when the back
 * button is pressed.
 */
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.CallHandling
{
    public partial class IncomingCallPage : BasePage
    {
        public IncomingCallPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disable back button
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so no back navigation happens.
            return true;
        }
    }
}
