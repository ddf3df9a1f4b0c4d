/*
 * Tablet main page built on SplitPage, with its layout declared in XAML and no logic of its own.
 */
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage.Tablet
{
    public partial class MainPage : SplitPage
    {
        public MainPage()
        {
            // Creates the controls declared in XAML, so code using them must run after this call.
            InitializeComponent();
        }
    }
}
