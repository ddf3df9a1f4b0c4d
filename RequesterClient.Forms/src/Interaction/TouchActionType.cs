namespace SelmeVex.TeleService.RequesterClient.Forms.Interaction
{
    /// <summary>
    /// The phase of a touch reported by the touch effect.
    /// </summary>
    public enum TouchActionType
    {
        Pressed,
        Moved,
        Released,
        Cancelled
    }
}
