/*
 * Declares dialogs that core code awaits for user input: errors, one- and two-button prompts, a
 * generic action sheet, a login prompt returning UserCredentials, and an incident filter editor.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    public interface IDialogService
    {
        Task ShowError(string message);

        Task ShowSingleButtonDialog(string message, string title, string buttonText = null);

        Task<bool> ShowTwoButtonDialog(string message, string title, string buttonConfirmText = null, string buttonCancelText = null);

        /// <summary>
        /// sheets maps string keys to values of T; defaultValue is default(T) unless given.
        /// </summary>
        Task<T> ShowActionSheet<T>(IDictionary<string, T> sheets, T defaultValue = default, string title = null);

        Task<UserCredentials> ShowLoginDialog(string title, string description, string userHeaderText, string passwordHeaderText, string buttonConfirmText = null,
            string buttonCancelText = null);

        Task<Model.Incident.IncidentListFilter> ShowIncidentFilterDialog(Model.Incident.IncidentListFilter filter = null);

        void ShowPasswordGuidelinesDialog();

        Task ShowHelpOverlay(object filterTag);
    }
}
