using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation
{
    /// <summary>
    /// Runs the configured rules over their fields and reports every failure, not just the first.
    /// </summary>
    public interface IValidator
    {
        /// <summary>
        /// Validates the fields with results.
        /// </summary>
        List<FailedFieldValidationResult> Validate();

        /// <summary>
        /// Validates the fields with concat string result.
        /// </summary>
        string ValidateToString();
    }
}
