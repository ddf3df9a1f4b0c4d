/*
 * Defines a Xamarin.Forms resource dictionary whose entries are filled in by the generated
 * InitializeComponent.
 */
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Login {
    public partial class LoginResources : ResourceDictionary {
        public LoginResources() {
            // Without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
