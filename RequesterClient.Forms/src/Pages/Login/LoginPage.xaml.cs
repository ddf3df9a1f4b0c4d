/*
 * A login page built on the shared base page, with its layout taken from XAML that is compiled at
 * build time.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : BasePage
    {
        /// <summary>
        /// Named XAML elements stay null until InitializeComponent has run.
        /// </summary>
        public LoginPage() => InitializeComponent();
    }
}
