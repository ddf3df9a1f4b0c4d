/*
 * Chat cell template that keeps a spacer grid column at one fifth of its content's width whenever
 * that width changes.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatViewTheirsMessageCompactTemplate : SelmeVex.TeleService.RequesterClient.Forms.Views.Component.ChatViewCell
    {
        public ChatViewTheirsMessageCompactTemplate()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates Content.
            Content.PropertyChanged += OnContentPropertyChanged;


        }

        void OnContentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            if (e.PropertyName != VisualElement.WidthProperty.PropertyName)
                return;

            // For example, a content width of 400 gives an 80-unit spacer column.
            spacerColumn.Width = new GridLength(Content.Width * 0.2f, GridUnitType.Absolute);

            if (Device.RuntimePlatform == "Android")
            {
                // Asks the cell to re-measure on Android only, so the row fits the new column
                // layout.
                ForceUpdateSize();
            }
        }
    }
}
