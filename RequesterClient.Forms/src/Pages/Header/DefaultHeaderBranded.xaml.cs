using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header
{
    /// <summary>
    /// Defines the <see cref="DefaultHeaderBranded" />.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultHeaderBranded : ControlTemplate
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultHeaderBranded"/> class.
        /// </summary>
        public DefaultHeaderBranded()
        {
            // Builds the template from XAML; its bindings need IsDarkThemed, IsLoading,
            // BackButtonCommand and IsBackButtonVisible on the page's BindingContext.
            InitializeComponent();
        }
    }
}
