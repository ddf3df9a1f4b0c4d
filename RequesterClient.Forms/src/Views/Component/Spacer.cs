/*
 * An empty view that only reserves space through its size requests; each factory sets the other
 * dimension to 0, e.g. CreateFromHeight(16) gives a 0 × 16 spacer.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class Spacer : View
    {
        public Spacer(int width, int height)
        {
            WidthRequest = width;
            HeightRequest = height;
        }

        public static Spacer CreateFromWidth(int width)
        {
            return new Spacer(width, 0);
        }

        public static Spacer CreateFromHeight(int height)
        {
            return new Spacer(0, height);
        }
    }
}
