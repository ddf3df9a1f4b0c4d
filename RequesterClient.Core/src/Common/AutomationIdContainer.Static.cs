namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    /// <summary>
    /// Lets callers create an AutomationIdContainer&lt;T&gt; with T inferred from the element.
    /// </summary>
    public static class AutomationIdContainer
    {
        public static AutomationIdContainer<T> Create<T>(T element, string automationId)
        {
            return AutomationIdContainer<T>.Create(element, automationId);
        }
    }
}
