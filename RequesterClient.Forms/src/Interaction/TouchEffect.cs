/*
 * Routing effect through which platform code reports pointer events; OnTouchAction passes each
 * event to TouchAction subscribers, with the element as the sender.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Interaction
{
	public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect() : base("SelmeVex.TouchEffect")
        {
        }


        public bool Capture { set; get; }


        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }

    }
}
