/*
 * Base of the single and pair rules; each describes itself per named field.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    public interface IValidationRule
    {
        string GetDescription(string fieldName);
    }
}
