namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    // only one field, text field
    public interface ISingleValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates one field's text alone.
        /// </summary>
        bool Validate(string text);
    }
}
