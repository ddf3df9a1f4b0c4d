namespace SelmeVex.TeleService.RequesterClient.Forms.Interaction
{
    /// <summary>
    /// The mouse button behind a touch action.
    /// </summary>
    public enum MouseButtonType
    {
        Left,
        Right
    }
}
