/*
 * Cell template that keeps a spacer column at a fifth of the content's width, recomputing it each
 * time that width changes.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatViewMineMessageTemplate : Views.Component.ChatViewCell
    {
        public ChatViewMineMessageTemplate()
        {

            InitializeComponent();

            Content.PropertyChanged += OnContentPropertyChanged;
        }

        private void OnContentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName !=  VisualElement.WidthProperty.PropertyName)
            {
                return;
            }

            // For example, content 500 units wide gives a spacer column 100 units wide.
            spacerColumn.Width = Content.Width * 0.2f;

         
            if (Device.RuntimePlatform == Device.Android) {
                // On Android the cell is also asked to remeasure after the column width changes.
                ForceUpdateSize();
            }
        }

    }
}
