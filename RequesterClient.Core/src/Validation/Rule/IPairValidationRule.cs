namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Rule
{
    // matches other and this, passwords are a good example
    public interface IPairValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates two texts together, such as a password and its confirmation.
        /// </summary>
        bool Validate(string textA, string textB);
    }
}
