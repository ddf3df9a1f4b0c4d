namespace SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp
{
    /// <summary>
    /// The shape the help overlay cuts out around a help target.
    /// </summary>
    public enum HelpTargetShape
    {
        Rectangle,
        Square,
        Circle,
        Oval,
        BoundingOval
    }
}
