/*
 * Shows a popup where the user picks incident statuses for a list filter and returns the chosen
 * filter through a task. ShowAsFlyoutAsync creates a TaskCompletionSource, pushes the dialog on
 * the main thread and returns the task at once. The task completes with currentFilter when the
 * page disappears. Submit copies the selected status models into currentFilter before closing; tap
 * and back close without doing so, so the statuses passed in are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentFilterDialog : PopupPage
    {
        readonly TaskCompletionSource<IncidentListFilter> taskCompletionSource;

        /// <summary>
        /// A new filter, so choices made here don't change the list held by the caller's filter
        /// object.
        /// </summary>
        readonly IncidentListFilter currentFilter;

        public List<IncidentListFilterStatusModel> Statuses { get; private set; }

        public static Task<IncidentListFilter> ShowAsFlyoutAsync(IncidentListFilter filter)
        {
            var tcs = new TaskCompletionSource<IncidentListFilter>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                var dialog = new IncidentFilterDialog(tcs, filter);

                await PopupNavigation.Instance.PushAsync(dialog);
            });

            return tcs.Task;
        }

        IncidentFilterDialog(TaskCompletionSource<IncidentListFilter> tcs, IncidentListFilter filter)
        {
            InitializeComponent();

            BindingContext = this;

            currentFilter = new IncidentListFilter();

            taskCompletionSource = tcs;

            Initialize(filter);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // TrySetResult keeps a second disappearance from throwing; the task completes however
            // the popup closes.
            taskCompletionSource?.TrySetResult(currentFilter);
        }

        void Initialize(IncidentListFilter filter)
        {
            if (filter != null)
            {
                currentFilter.SelectedStatuses.AddRange(filter.SelectedStatuses);
            }

            // Unknown and Archived get no model, but if the incoming filter holds them they stay
            // in currentFilter until Submit rebuilds it.
            var incidentStatuses = Enum.GetValues(typeof(IncidentStatus))
                                       .Cast<IncidentStatus>()
                                       .Where(s => s != IncidentStatus.Unknown && s != IncidentStatus.Archived);

            Statuses = incidentStatuses.Select(s => new IncidentListFilterStatusModel(s, currentFilter.SelectedStatuses.Contains(s)))
                                       .ToList();

            // The private setter raises no notification, so bindings are told here.
            OnPropertyChanged(nameof(Statuses));
        }

        async void TapGestureHandler(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }

        void ClearButtonClickedHandler(object sender, EventArgs e)
        {
            // Only unchecks the models; currentFilter is unchanged unless Submit follows.
            Statuses.ForEach(s => s.IsSelected = false);
        }

        async void SubmitButtonClickedHandler(object sender, EventArgs e)
        {
            // Clearing first drops statuses that are now unselected, including any carried-over
            // Unknown or Archived.
            currentFilter.SelectedStatuses.Clear();
            currentFilter.SelectedStatuses
                         .AddRange(Statuses.Where(s => s.IsSelected)
                                           .Select(s => s.Status));

            await PopupNavigation.Instance.PopAsync();
        }

        async void BackButtonClickedHandler(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
