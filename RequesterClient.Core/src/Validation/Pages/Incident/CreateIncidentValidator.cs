/*
 * Checks the incident creation form. The incident title and the selected realm's Id must each pass
 * a not-empty-or-whitespace rule. Failures are collected in order: title, then realm.
 */
using System.Collections.Generic;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Incident
{
    public class CreateIncidentValidator : AbstractFormPageValidator
    {
        private readonly IncidentCreationViewModel viewModel;

        public CreateIncidentValidator(IncidentCreationViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            ISingleValidationRule notEmptyIncidentTitle = new NotEmptyOrWhitespaceValidationRule();
            ISingleValidationRule notEmptyRealm = new NotEmptyOrWhitespaceValidationRule();

            ValidateSingleField(result, new[] { notEmptyIncidentTitle }, viewModel.IncidentTitle, AppResources.IncidentCreationDescriptionFieldTitle);
            // Builds the displayed field name by upper-casing the resource text's first character
            // and lower-casing the rest, e.g. "SELECTED AREA" becomes "Selected area".
            var realmFieldName = AppResources.IncidentCreationRealmFieldTitle.First().ToString().ToUpper() + AppResources.IncidentCreationRealmFieldTitle.Substring(1).ToLower();
            // When no realm is selected, the null-conditional passes null to the rule instead of
            // throwing.
            ValidateSingleField(result, new[] { notEmptyRealm }, viewModel.SelectedRealm?.Id.ToString(), realmFieldName);

            return result;
        }
    }}
