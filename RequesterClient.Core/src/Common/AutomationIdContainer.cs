/*
 * Pairs an element of any type with a string automation identifier. Create builds an instance with
 * both values set in one call.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class AutomationIdContainer<T> : IAutomationIdContainer
    {
        public T Element { get; set; }
        public string AutomationId { get; set; }

        public static AutomationIdContainer<T> Create(T element, string automationid)
        {
            return new AutomationIdContainer<T>
            {
                AutomationId = automationid,
                Element = element
            };
        }
    }
}
