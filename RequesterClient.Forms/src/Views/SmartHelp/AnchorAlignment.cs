namespace SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp
{
    /// <summary>
    /// Where a help arrow's tip or tail is anchored on its element.
    /// </summary>
    public enum AnchorAlignment
    {
        None,
        Top,
        Bottom,
        Left,
        Right,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
