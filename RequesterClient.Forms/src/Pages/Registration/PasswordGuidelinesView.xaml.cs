/*
 * Relays a close-button click from this Grid view to subscribers of CloseButtonClicked.
 */
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration
{
    public partial class PasswordGuidelinesView : Grid
    {
        public event EventHandler CloseButtonClicked;

        public PasswordGuidelinesView()
        {
            InitializeComponent();
        }

        void CloseButtonClickHandler(object sender, EventArgs e)
        {
            // Passes the original sender and arguments through unchanged and does nothing when
            // nothing is subscribed.
            CloseButtonClicked?.Invoke(sender, e);
        }
    }
}
