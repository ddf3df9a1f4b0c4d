/*
 * Absolute layout built from XAML markup that exposes its annotation view and click area to
 * callers.
 */
using SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    public partial class ConferenceLayout : AbsoluteLayout
    {
        public ConferenceLayout()
        {
            // Creates the XAML-declared children that fill the fields the two properties below
            // return.
            InitializeComponent();
        }

        public ConferenceAnnotationView ConferenceAnnotationView => conferenceAnnotationView;
        public View ClickArea => clickArea;
    }
}
