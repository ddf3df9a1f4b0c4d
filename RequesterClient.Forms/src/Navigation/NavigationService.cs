/*
 * Phone navigation built around a root navigation page that holds a main page with three list
 * tabs, with detail views pushed above it inside a single-page wrapper. NavigateToAsync either
 * selects a main-page tab, pushes a wrapped detail page, or uses the shared fullscreen navigation
 * for other targets. GoBackAsync pops a page. Both update CurrentPage and raise the navigated
 * notification. View models of the topmost page are suspended before a push. Tab switches arrive
 * as main-page events, which suspend the old tab's view model and then initialize or resume the
 * new one.
 */
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Settings;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Remote.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Navigation
{
    public class NavigationService : AbstractNavigationService
    {
        /// <summary>
        /// Tabs initialized since the current main page was created; later visits to them resume
        /// instead of initializing. Cleared whenever a new main page is built.
        /// </summary>
        private readonly HashSet<MainPageNavigationBarItemIndexes> alreadyInitializedTabs = new HashSet<MainPageNavigationBarItemIndexes>();

        /// <summary>
        /// Keys are view types after GetPageType unwraps them; a main page child of any other type
        /// makes the indexer lookups below throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Type, NavigationTarget> MainPageTabToNavigationTarget = new Dictionary<Type, NavigationTarget>
        {
            { typeof(IncidentListPageView), NavigationTarget.MainPageIncidentsPage },
            { typeof(ContactListPageView), NavigationTarget.MainPageContactsPage },
            { typeof(LibraryListPageView), NavigationTarget.MainPageLibraryPage }
        };

        public NavigationService(ILogger logger, IMessenger messenger) : base(logger, messenger)
        {
            NavigationTargetDictionary.Add(NavigationTarget.MainPage, typeof(Pages.MainPage.MainPage));
        }

        public override int NavigationStackCount
        {
            get
            {
                var rootPage = GetRootNavigationPage();

                var result = 0;
                // Pushed and modal pages are both counted; with no root page the result stays 0.
                if (rootPage?.Navigation?.NavigationStack != null)
                {
                    result += rootPage.Navigation.NavigationStack.Count;
                }
                if (rootPage?.Navigation?.ModalStack != null)
                {
                    result += rootPage.Navigation.ModalStack.Count;
                }
                return result;
            }
        }

        protected override async Task<IEnumerable<BaseViewModel>> GoBackAsync(bool shouldAnimate, bool shouldPop = true)
        {
            var rootPage = GetRootNavigationPage();

            if (shouldPop)
            {
                // Popping needs the root plus at least one page above it; with fewer, null is
                // returned and neither CurrentPage nor the navigated notification changes.
                if (rootPage?.Navigation?.NavigationStack == null || rootPage.Navigation.NavigationStack.Count < 2)
                {
                    // Nothing to go back or nowhere
                    return null;
                }
            }
            // The popped page goes to CleanView, which detaches main page tab handlers if present,
            // before CurrentPage is recomputed from the new top page.
            if (shouldPop && await rootPage.Navigation.PopAsync(shouldAnimate) is Page closedPage)
            {
                // Clean up buttons
                CleanView(closedPage);
            }

            // Adjust CurrentPage property
            var viewType = GetPageType(rootPage.CurrentPage);
            // Back on the MainPage, its selected tab is the current page, as after NavigateTo and
            // a tab change.
            CurrentPage = rootPage.CurrentPage is Pages.MainPage.MainPage mainPage
                ? MainPageTabToNavigationTarget[GetPageType(mainPage.CurrentPage)]
                : TypeToNavigationTarget(viewType);

            InvokeNavigated();

            return GetTopmostViewModels();
        }

        protected override async Task<bool> NavigateToAsync(NavigationTarget target, object parameter)
        {
            // Because of this check, selecting the active tab again or re-targeting the top page
            // returns false without raising the navigated notification.
            if (CurrentPage == target)
            {
                // Ignore, we are already at the location that is supposed to be navigated to
                Logger.Verbose($"{target} already on top.");

                return false;
            }

            var rootPage = GetRootNavigationPage();

            // A navigation that cannot run yet returns false here; the tab branch below calls
            // ResolveAnyPendingNavigation once the main page is in place.
            if (ShouldStorePendingNavigation(rootPage, target, parameter))
            {
                // Don't navigate until we are ready for it
                return false;
            }

            switch (target)
            {
                case NavigationTarget.MainPageIncidentsPage:
                case NavigationTarget.MainPageLibraryPage:
                case NavigationTarget.MainPageContactsPage:
                case NavigationTarget.MainPage:
                    // Move to the MainPage with a specific selection
                    if (target == NavigationTarget.MainPage)
                    {
                        // The MainPage itself opens with the incidents tab
                        target = NavigationTarget.MainPageIncidentsPage;
                    }
                    // Reuses an existing main page when there is one; addedNewPage is true only
                    // for a freshly created one, so tab handlers are attached once per main page
                    // instance.
                    var (mainPage, addedNewPage) = await CreateRootPageIfRequired<Pages.MainPage.MainPage>(parameter);
                    if (addedNewPage)
                    {
                        // Initialize navigation handling (only for MainPage)
                        mainPage.CurrentPageChanged += MainPageTabChanged;
                        mainPage.CurrentPageReselected += MainPageTabReselected;
                        // A new main page has fresh tabs, so each tab must be initialized again on
                        // its first visit.
                        alreadyInitializedTabs.Clear();
                    }
                    // A different tab is selected and left to the CurrentPageChanged handler; if
                    // the target tab is already selected the handler is called directly so its
                    // view model is still initialized or resumed. E.g. MainPage while incidents
                    // shows goes to the else branch, MainPageContactsPage selects the contacts
                    // child.
                    if (MainPageTabToNavigationTarget[GetPageType(mainPage.CurrentPage)] != target)
                    {
                        mainPage.CurrentPage = mainPage.Children.FirstOrDefault(c => MainPageTabToNavigationTarget[GetPageType(c)] == target);
                    }
                    else
                    {
                        // Same tab as before, let's call handler manually
                        MainPageTabChanged(mainPage, EventArgs.Empty);
                    }

                    CurrentPage = target;

                    await ResolveAnyPendingNavigation();

                    break;
                case NavigationTarget.IncidentCreationPage:
                case NavigationTarget.IncidentDetailPage:
                case NavigationTarget.IncidentPage:
                case NavigationTarget.IncidentParticipantsPage:
                case NavigationTarget.AddParticipantsPage:
                case NavigationTarget.ContactProfilePage:
                case NavigationTarget.ContactDetailsPage:
                case NavigationTarget.AddContactsPage:
                case NavigationTarget.ProfilePage:
                case NavigationTarget.AccountDataPage:
                case NavigationTarget.ChangePasswordPage:
                case NavigationTarget.PairWithGlassesPage:
                case NavigationTarget.FileViewerPage:
                case NavigationTarget.ImagePreviewPage:
                case NavigationTarget.VideoPreviewPage:
                case NavigationTarget.SettingsPage:
                case NavigationTarget.LicenseListPage:
                case NavigationTarget.WebViewerPage:
                case NavigationTarget.ImprintPage:
                case NavigationTarget.NetworkStatusPage:
                case NavigationTarget.RegistrationByInvitePersonalDataPage:
                case NavigationTarget.RegistrationByInviteAccountDataPage:
                case NavigationTarget.PasswordGuidelinesByInvitePage:
                    // If a page of the target's view type is already on the stack, going back to
                    // it is tried first; a new page is pushed only when GoBackUntilAsync returns
                    // false.
                    if (rootPage.Navigation.NavigationStack.Any(p => GetPageType(p) == NavigationTargetDictionary[target]) && await GoBackUntilAsync(target, parameter))
                    {
                        // Page already exists; moved back to it
                        break;
                    }

                    // The covered page's view models are suspended before the new page is created;
                    // entries may be null, hence vm?.
                    GetTopmostViewModels().ForEach(vm => vm?.Suspend());

                    // The detail view is wrapped in SinglePage<T>, T being the view type
                    // registered for the target; GetPageType unwraps it again when pages are
                    // mapped back to targets.
                    var newPage = (Page)CreateAndInitializeView(typeof(SinglePage<>).MakeGenericType(NavigationTargetDictionary[target]), parameter);
                    await rootPage.Navigation.PushAsync(newPage, IsAnimationEnabled);
                    CurrentPage = target;

                    // Once the incident is shown, the incident creation page beneath it is
                    // dropped so going back skips it.
                    if (CurrentPage == NavigationTarget.IncidentPage)
                    {
                        RemoveFromStack(page => page is SinglePage<IncidentCreationPageView>);
                    }
                    break;
                default:
                    GetTopmostViewModels().ForEach(vm => vm?.Suspend());

                    await SharedFullscreenNavigation(target, parameter);
                    break;
            }

            // Reached after each branch of the switch, including the go-back case, before true is
            // returned.
            InvokeNavigated();

            return true;
        }

        protected override void CleanView(BindableObject detailView)
        {
            // A BaseSinglePage is unwrapped first, so a main page hosted inside one still loses
            // its tab handlers and the base cleanup acts on the content, not the wrapper.
            var detailPage = detailView as BaseSinglePage;
            if (detailPage != null)
            {
                detailView = detailPage.Content;
            }
            var mainPage = detailView as Pages.MainPage.MainPage;
            if (mainPage != null)
            {
                mainPage.CurrentPageChanged -= MainPageTabChanged;
                mainPage.CurrentPageReselected -= MainPageTabReselected;
            }

            base.CleanView(detailView);
        }

        protected override List<BaseViewModel> GetTopmostViewModels()
        {
            // If a BaseSinglePage is the current (root) page, it might be wrapped inside e.g. a SinglePage and not be the NavigationTarget...
            if (GetRootNavigationPage()?.CurrentPage is BaseSinglePage singlePage)
            {
                // Holds one entry, which is null when the content's binding context is not a
                // BaseViewModel.
                return new List<BaseViewModel> { singlePage.Content?.BindingContext as BaseViewModel };
            }

            return base.GetTopmostViewModels();
        }

        /// <summary>
        /// SinglePage&lt;IncidentCreationPageView&gt; yields IncidentCreationPageView; any other
        /// page yields its own type, matching the keys of NavigationTargetDictionary and
        /// MainPageTabToNavigationTarget.
        /// </summary>
        private static Type GetPageType(BindableObject page)
        {
            var type = page.GetType();
            type = page.GetType().IsGenericType && page.GetType().GetGenericTypeDefinition() == typeof(SinglePage<>) ? type.GenericTypeArguments[0] : type;
            return type;
        }

        /// <summary>
        /// Reselecting the active tab refreshes that tab's view model, resolved from SimpleIoc by
        /// the selected navigation bar item; one that is not a BaseListViewModel is skipped.
        /// </summary>
        private void MainPageTabReselected(object sender, EventArgs e)
        {
            if (sender is Pages.MainPage.MainPage mainPage && mainPage.BindingContext is MainViewModel viewModel)
            {
                var tabViewModel = SimpleIoc.Default.GetInstance(MainPageTabViewModelMapping[viewModel.SelectedNavigationBarItem]) as BaseListViewModel;
                tabViewModel?.Refresh();
            }
        }

        /// <summary>
        /// Order matters: the outgoing view model is fetched while SelectedNavigationBarItem still
        /// names the old tab, then CurrentPage and the selection move to the new tab before its
        /// view model is looked up.
        /// </summary>
        private void MainPageTabChanged(object sender, EventArgs args)
        {
            if (sender is Pages.MainPage.MainPage mainPage && mainPage.BindingContext is MainViewModel viewModelContext)
            {
                var previousTabTargetViewModel = SimpleIoc.Default.GetInstance(MainPageTabViewModelMapping[viewModelContext.SelectedNavigationBarItem]) as BaseViewModel;

                CurrentPage = MainPageTabToNavigationTarget[GetPageType(mainPage.CurrentPage)];

                // Update menu tabs
                viewModelContext.SelectedNavigationBarItem = MainPageTabMapping[CurrentPage];

                // Resume to new tab
                var newTabViewModel = SimpleIoc.Default.GetInstance(MainPageTabViewModelMapping[viewModelContext.SelectedNavigationBarItem]) as BaseViewModel;

                // Not suspended when old and new resolve to the same instance, as in the direct
                // call for an unchanged tab.
                if (previousTabTargetViewModel != newTabViewModel && previousTabTargetViewModel != null)
                {
                    previousTabTargetViewModel.Suspend();
                }

                // The first visit to a tab since the main page was built initializes its view
                // model, later visits resume it; incidents, contacts, incidents gives Initialize,
                // Initialize, Resume.
                if (alreadyInitializedTabs.Contains(viewModelContext.SelectedNavigationBarItem))
                {
                    newTabViewModel?.Resume(null);
                }
                else
                {
                    alreadyInitializedTabs.Add(viewModelContext.SelectedNavigationBarItem);
                    newTabViewModel?.Initialize(null);
                }
            }
        }
    }
}
