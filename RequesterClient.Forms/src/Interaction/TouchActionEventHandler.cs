/*
 * Signature for handlers of touch actions, given a sender and TouchActionEventArgs.
 */
namespace SelmeVex.TeleService.RequesterClient.Forms.Interaction
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
