/*
 * Chat cell for the other party's messages that sets a spacer column to a fifth of the content's
 * width whenever that width changes.
 */
using System.ComponentModel;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatViewTheirsMessageTemplate : ChatViewCell
    {
        public ChatViewTheirsMessageTemplate()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates Content and spacerColumn from the
            // XAML.
            Content.PropertyChanged += OnContentPropertyChanged;
        }

        void OnContentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != VisualElement.WidthProperty.PropertyName)
                return;

            // A content width of 300 gives a 60-unit spacer.
            spacerColumn.Width = new GridLength(Content.Width * 0.2f, GridUnitType.Absolute);

            // On Android only, the cell is asked to re-measure so the new column width takes
            // effect.
            if (Device.RuntimePlatform == Device.Android)
                ForceUpdateSize();
        }
    }
}
