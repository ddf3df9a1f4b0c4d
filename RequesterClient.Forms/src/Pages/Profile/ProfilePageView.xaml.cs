/*
 * Sends the status message to the view model's update command when the entry is completed, but
 * only if its text was edited since the last send.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile
{
    public partial class ProfilePageView
    {
        /// <summary>
        /// Set by every text edit and cleared after the command runs, so pressing Completed again
        /// without typing sends nothing.
        /// </summary>
        private bool textWasChanged;

        public ProfilePageView()
        {
            InitializeComponent();
        }

        private void StatusMessageEntryOnTextChanged(object sender, TextChangedEventArgs e)
        {
            textWasChanged = true;
        }

        private void StatusMessageEntryOnCompleted(object sender, EventArgs e)
        {
            if (textWasChanged == false)
                return;

            ((BaseSafeCommandAsync) ((ProfileViewModel) BindingContext).UpdateStatusMessageCommand).Execute(null);
            textWasChanged = false;
        }
    }
}
