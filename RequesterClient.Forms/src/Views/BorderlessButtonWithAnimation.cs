using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    /// <summary>
    /// A button without border or background whose press feedback is a short fade.
    /// </summary>
    public class BorderlessButtonWithAnimation : Button
    {
        public BorderlessButtonWithAnimation()
        {
            BorderWidth = 0;
            BackgroundColor = Color.Transparent;

            Pressed += async (sender, args) => await this.FadeTo(0.5, 100);
            Released += async (sender, args) => await this.FadeTo(1, 100);
        }
    }
}
