/*
 * Tablet navigation over one root navigation page, whose split page shows the main tabs beside a
 * detail area. Two stacks hold the history: mainNavigation for the tab sequence and
 * detailNavigation for views in the detail area, while pushed and modal pages stay in the root
 * page's own stacks. NavigateToAsync sends a target to a tab switch, a detail view, a pushed
 * single page or shared fullscreen navigation. GoBackAsync unwinds detail views first, then tab
 * history, then pushed pages. Both update CurrentPage before calling InvokeNavigated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage.Tablet;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Ioc;
using NavigationPage = SelmeVex.TeleService.RequesterClient.Forms.Pages.Common.NavigationPage;
using TabletMainPage = SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage.Tablet.MainPage;

namespace SelmeVex.TeleService.RequesterClient.Forms.Navigation
{
	public class TabletNavigationService : AbstractNavigationService
	{
		/// <summary>
		/// Initial view for each tab, shown when the detail stack is empty; SetDetailView indexes
		/// this map by the selected tab, so a tab missing here would throw.
		/// </summary>
		private static readonly Dictionary<MainPageNavigationBarItemIndexes, Type> InitialTabViewTypes = new Dictionary<MainPageNavigationBarItemIndexes, Type>
		{
			{ MainPageNavigationBarItemIndexes.Incidents, typeof(IncidentsInitialPageView) },
			{ MainPageNavigationBarItemIndexes.Contacts, typeof(ContactsInitialPageView) },
			{ MainPageNavigationBarItemIndexes.Documents, typeof(LibraryInitialPageView) },
			{ MainPageNavigationBarItemIndexes.Avatar, typeof(ProfileInitialPageView) }
		};

		/// <summary>
		/// Views of the split page's detail area, with the visible one on top; views are cleaned
		/// when popped and when the whole stack is cleared.
		/// </summary>
		readonly Stack<ContentView> detailNavigation = new Stack<ContentView>();
		/// <summary>
		/// Always holds at least one entry. Construction and Reset seed it with the incidents tab,
		/// and GoBackMain never pops the last entry.
		/// </summary>
		readonly Stack<NavigationTarget> mainNavigation = new Stack<NavigationTarget>(new[] { NavigationTarget.MainPageIncidentsPage });


		public TabletNavigationService(ILogger logger, IMessenger messenger) : base(logger, messenger)
		{
			// These targets all live inside the main page, so navigating to them switches a tab
			// rather than pushing a page.
			// On tablets the profile is the fourth tab of the main page instead of a pushed page.
			NavigationTargetDictionary.Add(NavigationTarget.MainPage, typeof(TabletMainPage));
			MainPageTabMapping.Add(NavigationTarget.ProfilePage, MainPageNavigationBarItemIndexes.Avatar);
			MainPageTabViewModelMapping.Add(MainPageNavigationBarItemIndexes.Avatar, typeof(ProfileViewModel));
		}


		public override int NavigationStackCount
		{
			get
			{
				var rootPage = GetRootNavigationPage()?.Navigation;
				if (rootPage == null) return 0;

				int navStackCount = 0;
				if (rootPage.NavigationStack != null) navStackCount += rootPage.NavigationStack.Count;
				if (rootPage.ModalStack != null) navStackCount += rootPage.ModalStack.Count;

				// Counts every available back step: root pages and modals, each stacked detail
				// view, and tab history minus its permanent base entry. Example: main page only on
				// the root (1), two detail views, and tabs incidents then contacts (2) give 1 + 2
				// + 2 - 1 = 4.
				return navStackCount + detailNavigation.Count + mainNavigation.Count - 1; 
			}
		}


		/// <summary>
		/// Null when the root's current page is not a split page or its detail has no
		/// BaseViewModel.
		/// </summary>
		BaseViewModel TopDetailViewModel => (GetRootNavigationPage()?.CurrentPage as SplitPage)?.Detail?.BindingContext as BaseViewModel;


		/// <summary>
		/// Returns both histories to their start state, with only the incidents tab kept as the
		/// base.
		/// </summary>
		void Reset()
		{
			mainNavigation.Clear();
			mainNavigation.Push(NavigationTarget.MainPageIncidentsPage);
			detailNavigation.Clear();
		}

		protected override async Task<IEnumerable<BaseViewModel>> GoBackAsync(bool shouldAnimate, bool shouldPop = true)
		{
			NavigationPage navigationPage = GetRootNavigationPage();
			SplitPage splitPage = navigationPage.CurrentPage as SplitPage;
			// When the root holds no pages and no modals there is nothing to go back to, and the
			// caller gets null.
			if (navigationPage.Navigation.NavigationStack == null || navigationPage.Navigation.NavigationStack.Count + navigationPage.Navigation.ModalStack.Count < 1)
			{
				return null;
			}

			IEnumerable<BaseViewModel> result;

			// Detail views are unwound only while no modal is open, so an open modal is handled by
			// the later branches.
			if (shouldPop && splitPage != null && detailNavigation.Count > 0 && !navigationPage.Navigation.ModalStack.Any())
			{
				result = GoBackDetail(navigationPage);
			}
			else if (IsMainOrTab(CurrentPage))
			{
				result = await GoBackMain(navigationPage);
			}
			else if (NavigationTargetDictionary.ContainsKey(CurrentPage))
			{
				result = await GoBackDefault(navigationPage, shouldAnimate, shouldPop);
			}
			else
			{
				throw new Exception($"Can't find Page:{CurrentPage}");
			}
			InvokeNavigated();
			return result;
		}


		protected override async Task<bool> NavigateToAsync(NavigationTarget target, object parameter)
		{
			NavigationPage navigationPage = GetRootNavigationPage();

			// When ShouldStorePendingNavigation holds the request back, nothing is navigated and
			// false is returned.
			if (ShouldStorePendingNavigation(navigationPage, target, parameter))
			{
				return false;
			}

			switch (target)
			{
				case NavigationTarget.MainPage:
				case NavigationTarget.MainPageIncidentsPage:
				case NavigationTarget.MainPageContactsPage:
				case NavigationTarget.MainPageLibraryPage:
				case NavigationTarget.ProfilePage:
					// The main page itself opens with the incidents tab, which is also the base of
					// the tab history.
					if (target == NavigationTarget.MainPage) target = NavigationTarget.MainPageIncidentsPage;
					// The main page becomes root only if it is not there yet; the tab is then
					// selected with its view model initialized, and pending navigation is resolved
					// afterwards.
					await CreateRootPageIfRequired<TabletMainPage>(parameter);
					SwitchMainTab(target, true);
					await ResolveAnyPendingNavigation();
					break;

				case NavigationTarget.SettingsPage:
				case NavigationTarget.NetworkStatusPage:
					// The login page and the other pre-login pages have no split page, so settings
					// and the network status are pushed as full pages there.
					if (navigationPage?.CurrentPage is SplitPage splitPage) NavigateDetailView(target, splitPage, parameter);
					else await PushSinglePage(navigationPage, target, parameter);
					break;

				case NavigationTarget.IncidentPage:
				case NavigationTarget.IncidentCreationPage:
				case NavigationTarget.IncidentDetailPage:
				case NavigationTarget.IncidentParticipantsPage:
				case NavigationTarget.AddParticipantsPage:
				case NavigationTarget.ContactProfilePage:
				case NavigationTarget.ContactDetailsPage:
				case NavigationTarget.AddContactsPage:
				case NavigationTarget.AccountDataPage:
				case NavigationTarget.ChangePasswordPage:
				case NavigationTarget.PairWithGlassesPage:
				case NavigationTarget.FileViewerPage:
				case NavigationTarget.ImagePreviewPage:
				case NavigationTarget.VideoPreviewPage:
				case NavigationTarget.LicenseListPage:
				case NavigationTarget.WebViewerPage:
				case NavigationTarget.ImprintPage:
				case NavigationTarget.RegistrationByInvitePersonalDataPage:
				case NavigationTarget.RegistrationByInviteAccountDataPage:
				case NavigationTarget.PasswordGuidelinesByInvitePage:
					// All of these open in the split page's detail area; NavigateDetailView does
					// nothing when the current page is not a split page.
					NavigateDetailView(target, navigationPage?.CurrentPage as SplitPage, parameter);
					break;

				case NavigationTarget.LoginPage:
					// Clearing both histories makes the next session start from the incidents tab
					// alone.
					Reset();
					await SharedFullscreenNavigation(target, parameter);
					break;

				default:
					await SharedFullscreenNavigation(target, parameter);
					break;
			}
			InvokeNavigated();
			return true;
		}


		async Task PushSinglePage(NavigationPage navigationPage, NavigationTarget target, object parameter)
		{
			// The registered content view type is wrapped in SinglePage<T> so it can be pushed as
			// a full page; a target without a registered type throws here.
			Page page = (Page)CreateAndInitializeView(typeof(SinglePage<>).MakeGenericType(NavigationTargetDictionary[target]), parameter);
			await navigationPage.Navigation.PushAsync(page, IsAnimationEnabled);
			CurrentPage = target;
		}


		protected override List<BaseViewModel> GetTopmostViewModels()
		{
			var detailViewModel = new List<BaseViewModel>();
			SplitPage detailPage = GetRootNavigationPage()?.CurrentPage as SplitPage;

			if (detailPage != null) detailViewModel.Add(detailPage.Detail?.BindingContext as BaseViewModel);

			detailViewModel.AddRange(base.GetTopmostViewModels());
			// The detail view model comes first, and Distinct drops a duplicate if the base list
			// also contains it.
			return detailViewModel.Distinct().ToList();
		}


		/// <summary>
		/// Selects the tab on the MainViewModel, and can initialize that tab's view model taken
		/// from the IoC container. It also records the tab in history and returns that view model,
		/// or null when the root page has no MainViewModel.
		/// </summary>
		BaseViewModel SwitchMainTab(NavigationTarget targetTab, bool shouldInitialize)
		{
			Page currentPage = GetRootNavigationPage().CurrentPage;

			if (currentPage.BindingContext is MainViewModel mainViewModel)
			{
				mainViewModel.SelectedNavigationBarItem = MainPageTabMapping[targetTab];

				var tabViewModel = SimpleIoc.Default.GetInstance(MainPageTabViewModelMapping[mainViewModel.SelectedNavigationBarItem]) as BaseViewModel;
				if (tabViewModel != null && shouldInitialize)
					tabViewModel.Initialize(null);

				// Changing tabs discards the old tab's detail views and adds a history entry;
				// selecting the tab already on top keeps both. Example: for history incidents,
				// contacts, selecting contacts pushes nothing.
				if (mainNavigation.Peek() != targetTab)
				{
					CleanDetailNavigationStack(currentPage as SplitPage);
					mainNavigation.Push(targetTab);
				}

				CurrentPage = targetTab;
				SetDetailView(currentPage as SplitPage);

				return tabViewModel;
			}
			return null;
		}


		void NavigateDetailView(NavigationTarget target, SplitPage splitPage, object parameter)
		{
			if (splitPage == null)
				return;

			Type targetPageType = NavigationTargetDictionary[target];
			// A stacked view of the same type means returning to it rather than opening a second
			// copy.
			ContentView detailView = detailNavigation.FirstOrDefault(p => p.GetType() == targetPageType);

			if (detailView != null)
			{
				// Every view above the found one is popped and cleaned, and the found view is
				// resumed with the new parameter instead of being re-created.
				while (detailNavigation.Peek().GetType() != targetPageType)
				{
					CleanView(detailNavigation.Pop());
				}
				(detailNavigation.Peek()?.BindingContext as BaseViewModel)?.Resume(parameter);
			}
			else
			{
				detailView = (ContentView)CreateAndInitializeView(targetPageType, parameter);
				// A view model with no back button starts a new root in the detail area, and so
				// does a type that is already shown; in both cases the whole stack is cleared
				// first.
				if (!((BaseViewModel)detailView.BindingContext).IsBackButtonVisible || splitPage.Detail?.GetType() == targetPageType)
				{
					CleanDetailNavigationStack(splitPage);
				}
				// The covered view is suspended, which pairs with the Resume call made when it is
				// reached again.
				if (detailNavigation.Any()) (detailNavigation.Peek().BindingContext as BaseViewModel)?.Suspend();
				detailNavigation.Push(detailView);
			}

			CurrentPage = target;
			SetDetailView(splitPage);
		}


		void SetDetailView(SplitPage splitPage)
		{
			// An empty stack shows a freshly created initial view of the selected tab; a split
			// page without a MainViewModel keeps its current detail.
			if (detailNavigation.Count == 0)
			{
				if (splitPage.BindingContext is MainViewModel mainViewModel)
				{
					splitPage.Detail = (View)CreateAndInitializeView(InitialTabViewTypes[mainViewModel.SelectedNavigationBarItem], null);
				}
				return;
			}

			var nextDetailPage = detailNavigation.Peek();
			if (nextDetailPage != splitPage.Detail)
			{
				splitPage.Detail = nextDetailPage;
			}
		}


		void UpdateCurrentPageAfterBackNavigation(NavigationPage navigationPage)
		{
			// Works out CurrentPage from what is visible after going back: a pushed page,
			// otherwise the top detail view, otherwise the top tab.
			var detail = navigationPage.CurrentPage;

			if (!(detail is SplitPage))
			{
				// A single page is identified by the type of its content, because that content
				// type is the one registered for the target.
				CurrentPage = TypeToNavigationTarget((detail as BaseSinglePage)?.Content.GetType() ?? detail.GetType());
			}
			else if (detailNavigation.Count > 0)
			{
				CurrentPage = TypeToNavigationTarget(detailNavigation.Peek().GetType());
			}
			else if (mainNavigation.Count > 0)
			{
				CurrentPage = mainNavigation.Peek();
			}
			else
			{
				throw new Exception($"Can't locate Current Page of type: {detail.GetType()}");
			}
		}


		IEnumerable<BaseViewModel> GoBackDetail(NavigationPage navigationPage)
		{
			if (detailNavigation.Count > 0)
			{
				// After the popped view is cleaned, the next view is shown, or the tab's initial
				// view when none remain.
				var detailToKill = detailNavigation.Pop();
				CleanView(detailToKill);

				SetDetailView((SplitPage)navigationPage.CurrentPage);

				UpdateCurrentPageAfterBackNavigation(navigationPage);

				return new List<BaseViewModel> { TopDetailViewModel };
			}
			return null;
		}


		async Task<IEnumerable<BaseViewModel>> GoBackMain(NavigationPage navigationPage)
		{
			var page = navigationPage.CurrentPage;

			// Acts only when the main page is visible and tab history has more than its base
			// entry; otherwise it returns null and nothing changes.
			if (page is TabletMainPage && mainNavigation.Count > 1)
			{
				mainNavigation.Pop();
				var nextPage = mainNavigation.Peek();
				// A tab below is re-selected without calling Initialize again on its view model.
				if (IsMainOrTab(nextPage))
				{
					return new List<BaseViewModel> { SwitchMainTab(nextPage, false) };
				}

				// Otherwise the root page is popped, and a popped ContentPage is suspended and
				// detached from its view model and template.
				if (await navigationPage.Navigation.PopAsync(IsAnimationEnabled) is ContentPage killedPage)
				{
					(killedPage.BindingContext as BaseViewModel)?.Suspend();
					killedPage.BindingContext = null;
					killedPage.ControlTemplate = null;
				}

				SetDetailView(page as SplitPage);
				UpdateCurrentPageAfterBackNavigation(navigationPage);

				return GetTopmostViewModels();
			}
			return null;
		}


		async Task<IEnumerable<BaseViewModel>> GoBackDefault(NavigationPage navigationPage, bool shouldAnimate, bool shouldPop)
		{
			ContentPage killedPage;

			// With shouldPop false the root stack stays as it is, and only the shown detail and
			// CurrentPage are refreshed.
			if (shouldPop)
			{
				killedPage = await navigationPage.Navigation.PopAsync(shouldAnimate) as ContentPage;
			}
			else
			{
				killedPage = null;
			}

			if (navigationPage.CurrentPage is SplitPage splitPage)
			{
				SetDetailView(splitPage);
			}

			CleanView(killedPage);

			UpdateCurrentPageAfterBackNavigation(navigationPage);

			return GetTopmostViewModels();
		}


		void CleanDetailNavigationStack(SplitPage splitPage)
		{
			// Each stacked view is cleaned before the stack is emptied, and the split page's
			// detail is set to null so that no cleaned view stays on screen.
			detailNavigation.ForEach(CleanView);
			detailNavigation.Clear();
			if (splitPage != null) splitPage.Detail = null;
		}
	}
}
