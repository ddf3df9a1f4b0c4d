/*
 * Exposes a settable automation id string on objects that implement it.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    public interface IAutomationIdContainer

    {

        string AutomationId { get; set; }

    }

}
