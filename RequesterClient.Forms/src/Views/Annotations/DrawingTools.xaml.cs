/*
 * A Grid subclass whose child elements come entirely from its XAML markup.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations
{
    public partial class DrawingTools : Grid
    {
        public DrawingTools()
        {
            // Without this call the grid stays empty, since nothing else adds children.
            InitializeComponent();
        }
    }
}
