/*
 * Checks the incident detail form. Its only rule requires the view model's Title to be neither
 * empty nor whitespace, and any failure is reported under the IncidentDetailTitle resource name.
 * An empty list means the title passed.
 */
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Rule;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;

namespace SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Incident
{
    public class IncidentDetailsValidator : AbstractFormPageValidator
    {
        private readonly IncidentDetailViewModel viewModel;

        public IncidentDetailsValidator(IncidentDetailViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public override List<FailedFieldValidationResult> Validate()
        {
            var result = new List<FailedFieldValidationResult>();

            ISingleValidationRule notEmptyIncidentTitle = new NotEmptyOrWhitespaceValidationRule();

            ValidateSingleField(result, new[] { notEmptyIncidentTitle }, viewModel.Title, AppResources.IncidentDetailTitle);

            return result;
        }
    }}
