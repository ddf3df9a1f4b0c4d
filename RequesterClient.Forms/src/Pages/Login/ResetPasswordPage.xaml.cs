/*
 * Builds the reset-password page from its XAML markup, compiled at build time rather than parsed
 * at runtime.
 */
using System.CodeDom.Compiler;

using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Login
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPasswordPage
    {
        public ResetPasswordPage()
        {
            // Creates the controls declared in the XAML, so it must run before any of them are
            // used.
            InitializeComponent();
        }
    }
}
