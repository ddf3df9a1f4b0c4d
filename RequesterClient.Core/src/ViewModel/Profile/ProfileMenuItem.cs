/*
 * A menu entry that, when its command runs, navigates to its NavigationTarget with
 * NavigationParameter. It marks itself selected whenever the navigation service reports that its
 * target became the current page.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile
{
    public class ProfileMenuItem : SafeObservableObject
    {
        private readonly INavigationServiceAsync navigationService;
        private bool isSelected;

        public string Text { get; set; }

        public string AutomationId { get; set; }

        public bool IsSelected
        {
            get => this.isSelected;
            set => this.Set(ref this.isSelected, value);
        }

        public NavigationTarget NavigationTarget { get; set; }

        public SafeCommandAsync Command { get; set; }

        public object NavigationParameter { get; set; }

        public string Icon { get; set; } = ImageResources.ProfilePageMenuItem;

        public ProfileMenuItem(INavigationServiceAsync navigationService)
        {
            this.navigationService = navigationService;
            // The lambda reads NavigationTarget and NavigationParameter when it runs, so values
            // set after construction are used.
            this.Command = new SafeCommandAsync(() => this.navigationService.NavigateTo(this.NavigationTarget, this.NavigationParameter));
            this.navigationService.CurrentPageChanged += this.NavigationServiceOnCurrentPageChanged;
        }

        private void NavigationServiceOnCurrentPageChanged(object sender, NavigationTarget currentPage)
        {
            // Every item gets this event, so the item whose target matches is selected and all
            // others are deselected.
            this.IsSelected = this.NavigationTarget == currentPage;
        }
    }
}
