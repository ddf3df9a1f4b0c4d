/*
 * Base navigation service for a Xamarin.Forms app that maps NavigationTarget values to page types
 * and keeps the root NavigationPage stack and CurrentPage in step. The public GoBack, GoBackUntil,
 * NavigateTo and CallCleanup methods all go through DoNavigation, which lets one navigation run at
 * a time through a locked busy flag, dismisses open popups and runs the work on the main thread.
 * Subclasses supply the actual push and pop logic through NavigateToAsync and GoBackAsync, and
 * they can reuse the shared helpers for full-screen targets, root page creation, stack pruning and
 * pending navigation. Requests that arrive before a root NavigationPage exists can be parked in
 * PendingNavigation and replayed later. The topmost view models are suspended and resumed on app
 * background and foreground messages, and native swipe-back pops on the root page are fed back
 * into the same flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using Rg.Plugins.Popup.Services;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.CallHandling;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Contacts;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.ContactProfile;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Debug;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Eula;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.FileViewer;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Login;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Media;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile.AccountData;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile.ChangePassword;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Profile.PairWithGlasses;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Registration;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Settings;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.WebViewer;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using IMessenger = GalaSoft.MvvmLight.Messaging.IMessenger;
using NavigationPage = SelmeVex.TeleService.RequesterClient.Forms.Pages.Common.NavigationPage;

namespace SelmeVex.TeleService.RequesterClient.Forms.Navigation
{
    /// <summary>
    /// Subclasses supply NavigationStackCount, NavigateToAsync and GoBackAsync; everything else
    /// here works on Application.Current.MainPage and the mapping tables below.
    /// </summary>
    public abstract class AbstractNavigationService : INavigationService, INavigationServiceAsync
    {
        /// <summary>
        /// Used only in the constructor, to subscribe to the app lifecycle messages.
        /// </summary>
        private readonly IMessenger messenger;
        /// <summary>
        /// Guarded by syncRoot through TrySetBusy and SetNotBusy. While it is set, new requests are
        /// dropped, except the LoginPage and ForceAppUpdatePage requests that DoNavigation lets
        /// wait.
        /// </summary>
        private bool isBusy;
        private readonly object syncRoot = new object();
        /// <summary>
        /// A new instance is created at the start of each DoNavigation run and completed in its
        /// finally block, so a forced request that finds the service busy can await the running
        /// navigation instead of being dropped.
        /// </summary>
        private TaskCompletionSource<bool> enforceNavigationTaskCompletionSource;
        /// <summary>
        /// Starts as the enum's default value until the first navigation sets CurrentPage.
        /// </summary>
        private NavigationTarget currentPage;

        /// <summary>
        /// Gets a value indicating the number of pages currently in the navigation stack
        /// </summary>
        public abstract int NavigationStackCount { get; }

        /// <summary>
        /// Tagged "Navigation" in the constructor so all entries from this service share that tag.
        /// </summary>
        protected ILogger Logger { get; }

        /// <summary>
        /// The target and parameter stored by ShouldStorePendingNavigation and replayed, then
        /// cleared, by ResolveAnyPendingNavigation.
        /// </summary>
        protected Tuple<NavigationTarget, object> PendingNavigation { get; set; }

        /// <summary>
        /// The type mapping for navigation keys to "top pages" (<see cref="ContentPage"/>).
        /// </summary>
        protected Dictionary<NavigationTarget, Type> NavigationTargetDictionary { get; } = new Dictionary<NavigationTarget, Type>
        {
            { NavigationTarget.AccountDataPage, typeof(AccountDataPageView) },
            { NavigationTarget.ChangePasswordPage, typeof(ChangePasswordPageView) },
            { NavigationTarget.AddContactsPage, typeof(AddContactsPageView) },
            { NavigationTarget.AddParticipantsPage, typeof(AddParticipantPageView) },
            { NavigationTarget.ImagePreviewPage, typeof(ImagePreviewPageView) },
            { NavigationTarget.VideoPreviewPage, typeof(VideoPreviewPageView) },
            { NavigationTarget.IncidentPage, typeof(IncidentPageView) },
            { NavigationTarget.ContactDetailsPage, typeof(ContactDetailsPageView) },
            { NavigationTarget.ContactProfilePage, typeof(ContactProfilePageView) },
            { NavigationTarget.IncomingCallPage, typeof(IncomingCallPage) },
            { NavigationTarget.OutgoingCallPage, typeof(OutgoingCallPage) },
            { NavigationTarget.EndedCallPage, typeof(EndedCallPage) },
            { NavigationTarget.ConferencePage, typeof(ConferencePage) },
            { NavigationTarget.RegistrationPersonalDataPage, typeof(RegistrationPersonalDataPage) },
            { NavigationTarget.RegistrationAccountDataPage, typeof(RegistrationAccountDataPage) },
            { NavigationTarget.LoginPage, typeof(LoginPage) },
            { NavigationTarget.FileViewerPage, typeof(FileListPageView) },
            { NavigationTarget.SafetyInstructionPage, typeof(SafetyInstructionPage) },
            { NavigationTarget.DebugPage, typeof(DebugPageView) },
            { NavigationTarget.LicenseListPage, typeof(LicenseListPageView) },
            { NavigationTarget.WebViewerPage, typeof(WebViewerPageView) },
            { NavigationTarget.ImprintPage, typeof(ImprintPage) },
            { NavigationTarget.ResetPasswordPage, typeof(ResetPasswordPage) },
            { NavigationTarget.IncidentDetailPage, typeof(IncidentDetailPageView) },
            { NavigationTarget.IncidentParticipantsPage, typeof(IncidentParticipantsPageView) },
            { NavigationTarget.PairWithGlassesPage, typeof(PairWithGlassesPageView) },
            { NavigationTarget.EulaPage, typeof(EulaPage) },
            { NavigationTarget.ForceAppUpdatePage, typeof(ForceAppUpdatePage) },
            { NavigationTarget.SettingsPage, typeof(SettingsPage) },
            { NavigationTarget.ProfilePage, typeof(ProfilePageView) },
            { NavigationTarget.IncidentCreationPage, typeof(IncidentCreationPageView) },
            { NavigationTarget.RegistrationByInvitePersonalDataPage, typeof(RegistrationByInvitePersonalDataPage) },
            { NavigationTarget.RegistrationByInviteAccountDataPage, typeof(RegistrationByInviteAccountDataPage) },
            { NavigationTarget.PasswordGuidelinesPage, typeof(PasswordGuidelinesPage) },
            { NavigationTarget.PasswordGuidelinesByInvitePage, typeof(PasswordGuidelinesByInvitePage) },
            { NavigationTarget.NetworkStatusPage, typeof(NetworkStatusPage) }
        };

        /// <summary>
        /// Resolves the selected main tab to a view model type fetched from SimpleIoc in
        /// GetTopmostViewModels. A tab index missing here makes that lookup throw
        /// KeyNotFoundException.
        /// </summary>
        protected static readonly Dictionary<MainPageNavigationBarItemIndexes, Type> MainPageTabViewModelMapping = new Dictionary<MainPageNavigationBarItemIndexes, Type>
        {
            { MainPageNavigationBarItemIndexes.Incidents, typeof(IncidentListViewModel) },
            { MainPageNavigationBarItemIndexes.Contacts, typeof(ContactListViewModel) },
            { MainPageNavigationBarItemIndexes.Documents, typeof(Core.ViewModel.FileViewer.LibraryListViewModel) }
        };

        /// <summary>
        /// Its keys are the targets IsMainOrTab treats as tabs of the main page.
        /// </summary>
        protected static readonly Dictionary<NavigationTarget, MainPageNavigationBarItemIndexes> MainPageTabMapping = new Dictionary<NavigationTarget, MainPageNavigationBarItemIndexes>
        {
            { NavigationTarget.MainPageIncidentsPage, MainPageNavigationBarItemIndexes.Incidents },
            { NavigationTarget.MainPageContactsPage, MainPageNavigationBarItemIndexes.Contacts },
            { NavigationTarget.MainPageLibraryPage, MainPageNavigationBarItemIndexes.Documents }
        };

        /// <summary>
        /// Every entry must also be a key in NavigationTargetDictionary, because CallCleanup and
        /// SharedFullscreenNavigation look up their page types with the indexer.
        /// </summary>
        protected List<NavigationTarget> CallPagesList { get; } = new List<NavigationTarget>
        {
            NavigationTarget.IncomingCallPage,
            NavigationTarget.OutgoingCallPage,
            NavigationTarget.ConferencePage,
            NavigationTarget.EndedCallPage
        };

        /// <summary>
        /// The service itself is the recipient passed to the messenger for both lifecycle messages.
        /// </summary>
        protected AbstractNavigationService(ILogger logger, IMessenger messenger)
        {
            this.messenger = messenger;

            Logger = logger.Tag("Navigation");

            this.messenger.Register<AppDidEnterBackgroundMessage>(this, AppDidEnterBackground);
            this.messenger.Register<AppDidEnterForegroundMessage>(this, AppDidEnterForeground);
        }

        /// <summary>
        /// Prunes the root stack. The top page is never removed, and nothing happens when MainPage
        /// is not this app's NavigationPage type or has no stack.
        /// </summary>
        protected void RemoveFromStack(Predicate<Page> predicate)
        {
            if (!(Application.Current.MainPage is NavigationPage rootNavigationPage))
            {
                return;
            }

            if (rootNavigationPage.Navigation?.NavigationStack == null)
            {
                return;
            }

            Logger.Debug($"Call stack before cleanup: {string.Join(", ", rootNavigationPage.Navigation.NavigationStack.Select(x => x.ToString()))}");

            // A snapshot is iterated because RemovePage changes NavigationStack while the loop
            // runs.
            var stackList = rootNavigationPage.Navigation.NavigationStack.ToList();

            // Remove current page from pruning - we are always on top of the stack when navigating.
            stackList.Remove(rootNavigationPage.CurrentPage);

            foreach (var page in stackList)
            {
                if (predicate(page))
                {
                    rootNavigationPage.Navigation.RemovePage(page);
                    // Each removed page is also cleaned, so its view model is told it was left and
                    // the bindings are released.
                    CleanView(page);
                }
            }

            Logger.Debug($"Call stack after cleanup: {string.Join(", ", rootNavigationPage.Navigation.NavigationStack.Select(x => x.ToString()))}");
        }

        /// <summary>
        /// The current page of the navigation service.
        /// Its value is based on <see cref="NavigationTarget"/>.
        /// </summary>
        public NavigationTarget CurrentPage
        {
            get { return currentPage; }
            protected set
            {
                // Assigning the same value raises no event and writes no log entry.
                if (currentPage == value)
                {
                    return;
                }

                currentPage = value;
                Logger.Info($"Current page set to {currentPage}");
                // Raised after the field is updated, so handlers that read CurrentPage see the new
                // value.
                CurrentPageChanged?.Invoke(this, currentPage);
            }
        }

        public event EventHandler<NavigationTarget> CurrentPageChanged;

        /// <inheritdoc/>
        public Task GoBack(object resumeParameter = null)
        {
            // No target is passed, so DoNavigation logs CurrentPage as the destination and never
            // applies the forced-navigation wait here.
            return DoNavigation(async () =>
            {
                var result = await GoBackAsync(IsAnimationEnabled);

                // A null pop result skips resuming. The Resume tasks are started but not awaited,
                // so the navigation finishes without waiting for them.
                result?.ForEach(vm => vm?.Resume(resumeParameter));

                return true;
            });
        }

        /// <inheritdoc/>
        public async Task GoBackUntil(NavigationTarget navigationTarget, object resumeParameter = null)
        {
            // Returns before DoNavigation, so it neither takes the busy flag nor dismisses popups
            // when there is nothing to do.
            if (CurrentPage == navigationTarget)
            {
                return;
            }

            // Passing the target means GoBackUntil(LoginPage) also gets the forced-navigation wait
            // when the service is busy.
            await DoNavigation(() => GoBackUntilAsync(navigationTarget, resumeParameter),
                               navigationTarget: navigationTarget);
        }

        /// <inheritdoc/>
        public async Task NavigateTo(NavigationTarget navigationTarget, object parameter)
        {
            // Any failure inside NavigateToAsync is logged by DoNavigation and does not reach the
            // caller.
            await DoNavigation(async () => await NavigateToAsync(navigationTarget, parameter),
                               navigationTarget: navigationTarget);
        }

        /// <inheritdoc/>
        public virtual Task CallCleanup(bool goBack)
        {
            // Removes every call page below the top page, then optionally pops the top page as
            // well.
            return DoNavigation(async () =>
            {
                // BaseSinglePage wraps the actual view, so the inner content type decides whether
                // the page is a call page. A wrapped or plain page with an unmapped type is kept.
                RemoveFromStack(page => CallPagesList.Select(t => NavigationTargetDictionary[t]).Contains(page is BaseSinglePage singleTabElement
                                                                                          ? singleTabElement.Content.GetType()
                                                                                          : page.GetType()));

                // This pop goes through GoBackAsync directly, so unlike GoBack, the view models it
                // returns are not resumed.
                if (goBack)
                {
                    await GoBackAsync(IsAnimationEnabled);
                }
                
                return true;
            });
        }

        #region INavigationService



        /// <inheritdoc/>
        string INavigationService.CurrentPageKey => CurrentPage.ToString();

        /// <inheritdoc/>
        async void INavigationService.GoBack()
        {
            // Async void, so callers of the interface method cannot await the navigation.
            // Exceptions are already caught inside DoNavigation.
            await GoBack();
        }

        /// <inheritdoc/>
        void INavigationService.NavigateTo(string pageKey)
        {
            ((INavigationService)this).NavigateTo(pageKey, null);
        }

        /// <inheritdoc/>
        async void INavigationService.NavigateTo(string pageKey, object parameter)
        {
            // Unknown keys are ignored silently. Enum.TryParse is case-sensitive here, and it also
            // accepts numeric strings.
            if (!Enum.TryParse(pageKey, out NavigationTarget navigationTarget))
            {
                return;
            }

            await NavigateTo(navigationTarget, parameter);
        }

        #endregion

        #region Protected

        /// <summary>
        /// Pops pages without animation until pageKey is current or a root target (MainPage or
        /// MainPageIncidentsPage) is reached. Only the view models returned by the last pop are resumed. A
        /// null pop result stops the walk at once and skips the resume.
        /// </summary>
        protected virtual async Task<bool> GoBackUntilAsync(NavigationTarget pageKey, object resumeParameter = null)
        {
            // Starts empty, so when the walk stops at a root without popping anything, there is
            // nothing to resume.
            IEnumerable<BaseViewModel> result = new BaseViewModel[0];

            while (CurrentPage != pageKey)
            {
                // Stops once a root target is current, even if pageKey was never reached. The
                // return value then reports false.
                if (CurrentPage == NavigationTarget.MainPage || CurrentPage == NavigationTarget.MainPageIncidentsPage)
                {
                    Logger.Verbose($"GoBackUntil already reached root: {CurrentPage}");
                    break;
                }

                // Result is overwritten on each pass. For stack A, B, C with target A, C and then
                // B are popped, and only the view models returned by popping B are resumed.
                result = await GoBackAsync(false);

                if (result == null)
                {
                    return CurrentPage == pageKey;
                }
            }

            result.ForEach(vm => vm?.Resume(resumeParameter));

            // DoNavigation logs this value as "done" when true and "skipped" when false.
            return CurrentPage == pageKey;
        }

        /// <inheritdoc/>
        protected abstract Task<bool> NavigateToAsync(NavigationTarget pageKey, object parameter);

        /// <summary>
        /// shouldPop false is used by the swipe handler, where the platform has already removed the
        /// page.
        /// </summary>
        protected abstract Task<IEnumerable<BaseViewModel>> GoBackAsync(bool shouldAnimate, bool shouldPop = true);

        /// <summary>
        /// GoBackUntilAsync and the swipe handler always pass false and ignore this setting.
        /// </summary>
        protected virtual bool IsAnimationEnabled => true;

        /// <summary>
        /// Handles targets that are shown full screen on the root stack. Unhandled targets throw,
        /// and DoNavigation catches and logs the exception.
        /// </summary>
        protected async Task SharedFullscreenNavigation(NavigationTarget target, object parameter)
        {
            if (CurrentPage == target)
            {
                return;
            }

            var rootNavigationPage = GetRootNavigationPage();

            switch (target)
            {
                case NavigationTarget.LoginPage:
                    // An existing LoginPage on top is reused, otherwise one is pushed or made the
                    // new root. CurrentPage is set only after that completes.
                    await CreateRootPageIfRequired<LoginPage>(parameter);
                    CurrentPage = target;

                    break;
                case NavigationTarget.SafetyInstructionPage:
                case NavigationTarget.EulaPage:
                    // CurrentPage is set before the push. Then every page below the new one is
                    // removed, so it becomes the only stack entry.
                    CurrentPage = target;
                    await rootNavigationPage.Navigation.PushAsync(CreateAndInitializePage(target, parameter), IsAnimationEnabled);

                    RemoveFromStack(page => true);

                    break;
                case NavigationTarget.RegistrationPersonalDataPage:
                case NavigationTarget.DebugPage:
                case NavigationTarget.ResetPasswordPage:
                case NavigationTarget.RegistrationAccountDataPage:
                case NavigationTarget.PasswordGuidelinesPage:
                    CurrentPage = target;
                    await rootNavigationPage.Navigation.PushAsync(CreateAndInitializePage(target, parameter), IsAnimationEnabled);
                    break;
                case NavigationTarget.ForceAppUpdatePage:
                    // Replaces the whole main page and drops the navigation stack. CurrentPage is
                    // left unchanged, and GetRootNavigationPage will then return null.
                    Application.Current.MainPage = CreateAndInitializePage(target, parameter);
                    break;
                case NavigationTarget.ConferencePage:
                case NavigationTarget.IncomingCallPage:
                case NavigationTarget.OutgoingCallPage:
                case NavigationTarget.EndedCallPage:
                    CurrentPage = target;
                    await rootNavigationPage.Navigation.PushAsync(CreateAndInitializePage(target, parameter), IsAnimationEnabled);

                    // Used only as a set of call page types for the membership check below.
                    var callPageTypes = CallPagesList.Select(t => NavigationTargetDictionary[t]).ToLookup(t => t);
                    // Compares the raw page type, without the BaseSinglePage unwrapping done in
                    // CallCleanup. Example: pushing ConferencePage over OutgoingCallPage removes
                    // the OutgoingCallPage, but an older ConferencePage lower in the stack is
                    // kept.
                    RemoveFromStack(page => page.GetType() != NavigationTargetDictionary[target] && callPageTypes.Contains(page.GetType()));

                    break;
                default:
                    throw new Exception($"Navigation Service: Unhandled and unknown NavigationTarget: {target}");
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unmapped target. Returns null when the created
        /// element is not a ContentPage.
        /// </summary>
        protected virtual ContentPage CreateAndInitializePage(NavigationTarget target, object parameter)
        {
            // Views (PageView) are wrapped in a SinglePage so that they can be pushed as pages.
            var type = NavigationTargetDictionary[target];
            if (typeof(ContentView).IsAssignableFrom(type))
            {
                // The wrapper is created through Activator as well, so SinglePage<> needs a public
                // parameterless constructor.
                type = typeof(SinglePage<>).MakeGenericType(type);
            }

            return CreateAndInitializeView(type, parameter) as ContentPage;
        }

        protected virtual Element CreateAndInitializeView(Type type, object parameter)
        {
            // Activator.CreateInstance needs a public parameterless constructor. The "as" cast
            // yields null for types that are not Elements.
            Element element = Activator.CreateInstance(type) as Element;

            // The view model gets its parameter before the page is pushed or shown.
            InitializeViewModelWithParemeter(element, parameter);

            return element;
        }

        protected void InitializeViewModelWithParemeter(Element element, object parameter)
        {
            // The element's own BindingContext wins. The content's context is used only when the
            // element has none, so a non-view-model context on the page blocks the fallback.
            if (!((element?.BindingContext ?? (element as ContentPage)?.Content?.BindingContext) is BaseViewModel vm))
            {
                return;
            }

            // Called even when parameter is null, so Initialize must handle a missing parameter.
            vm.Initialize(parameter);
        }

        protected NavigationTarget TypeToNavigationTarget(Type type)
        {
            // Reverse lookup that returns the first key mapped to the type. With no match,
            // FirstOrDefault yields the enum default, which is reported as missing.
            var target = NavigationTargetDictionary.FirstOrDefault(x => x.Value == type).Key;

            if (target == default)
            {
                throw new Exception($"Can't locate Current Page of type: {type}");
            }

            return target;
        }

        protected NavigationPage GetRootNavigationPage()
        {
            // Null when MainPage is not this app's NavigationPage type. Callers must handle null.
            var rootNavigationPage = Application.Current.MainPage as NavigationPage;
            // A page with no stack only produces a warning and is still returned.
            if (rootNavigationPage?.Navigation?.NavigationStack == null)
            {
                Logger.Warn("App has no root navigation page.");
            }

            return rootNavigationPage;
        }

        /// <summary>
        /// Tells the visible BasePage that navigation finished. Pages that are not BasePage are
        /// skipped.
        /// </summary>
        protected void InvokeNavigated()
        {
            var rootNavigationPage = GetRootNavigationPage();
            if (rootNavigationPage == null)
            {
                return;
            }

            var modalPages = rootNavigationPage.Navigation.ModalStack;

            // When modals are open, the first entry of ModalStack is notified instead of the
            // root's current page.
            if (modalPages.Count > 0) //if a modal navigation was in progress -> invoke on modal
            {
                (modalPages[0] as BasePage)?.InvokeNavigated();
            }
            else //if no modal navigation was in progress -> invoke on "normal" page
            {
                (rootNavigationPage.CurrentPage as BasePage)?.InvokeNavigated();
            }
        }

        /// <summary>
        /// The list may hold null when there is no root page or its context is not a BaseViewModel.
        /// Distinct collapses duplicates, and the lifecycle handlers filter nulls out.
        /// </summary>
        protected virtual List<BaseViewModel> GetTopmostViewModels()
        {
            var models = new List<BaseViewModel>();

            var mainPageViewModel = GetRootNavigationPage()?.CurrentPage?.BindingContext as BaseViewModel;
            models.Add(mainPageViewModel);

            // For the main page, the selected tab's view model is added after it, so it is resumed
            // or suspended second.
            if (mainPageViewModel is MainViewModel vm)
            {
                // The indexer throws when SelectedNavigationBarItem has no entry in
                // MainPageTabViewModelMapping.
                models.Add(SimpleIoc.Default.GetInstance(MainPageTabViewModelMapping[vm.SelectedNavigationBarItem]) as BaseViewModel);
            }

            return models.Distinct().ToList();
        }

        /// <summary>
        /// Call this method to "destroy" any circular references that would cause
        /// the detailView to stay in memory longer than it is shown on screen.
        /// </summary>
        /// <param name="detailView">Detail view.</param>
        protected virtual void CleanView(BindableObject detailView)
        {
            if (detailView == null)
            {
                return;
            }

            // 2 way binding between Bindable Object (View) and its content 
            if (detailView.BindingContext is BaseViewModel vm)
            {
                // NavigateBack runs while the view model is still attached, before the binding
                // context is removed below.
                vm.NavigateBack();
            }

            // Detaching the context breaks the link between the view and its view model in both
            // directions.
            detailView.BindingContext = null;

            // Only ContentView and ContentPage lose their template. Other bindable objects only
            // lose their binding context.
            switch (detailView)
            {
                // we don't want Content Views or Pages to keep ControlTemplate they've used
                case ContentView tab:
                    tab.ControlTemplate = null;
                    break;
                case ContentPage page:
                    page.ControlTemplate = null;
                    break;
            }
        }

        /// <summary>
        /// MainPage and the tab targets count as main-flow destinations, and that includes
        /// pending navigation handling.
        /// </summary>
        protected bool IsMainOrTab(NavigationTarget nextPage)
        {
            return nextPage == NavigationTarget.MainPage || MainPageTabMapping.ContainsKey(nextPage);
        }

        /// <summary>
        /// Calls NavigateToAsync directly, skipping DoNavigation's busy check, popup dismissal and
        /// main-thread dispatch, so it runs in whatever context the caller provides.
        /// </summary>
        protected async Task ResolveAnyPendingNavigation()
        {
            if (PendingNavigation == null)
            {
                return;
            }

            // clear pending navigation before navigating to avoid endless loops
            var navigation = PendingNavigation;
            PendingNavigation = null;

            // go on with pending navigation if one was set
            await NavigateToAsync(navigation.Item1, navigation.Item2);
        }

        /// <summary>
        /// Returns the page and whether a new one was created. An existing TMainPage on top is
        /// reused as-is, without being initialized with the parameter.
        /// </summary>
        protected async Task<Tuple<TMainPage, bool>> CreateRootPageIfRequired<TMainPage>(object parameter) where TMainPage : Page
        {
            var rootNavigationPage = GetRootNavigationPage();

            var mainPage = rootNavigationPage?.CurrentPage as TMainPage;
            if (mainPage != null)
            {
                return new Tuple<TMainPage, bool>(mainPage, false);
            }

            var type = typeof(TMainPage);
            mainPage = (TMainPage)CreateAndInitializeView(type, parameter);

            // we already have navigated to a page without a navigation bar on the device
            // navigate to our new TMainPage
            if (rootNavigationPage?.Navigation != null)
            {
                // Example: on stack [LoginPage, RegistrationPage] this pushes a new LoginPage and
                // then removes RegistrationPage, while the older LoginPage stays below the new
                // one.
                await rootNavigationPage.Navigation.PushAsync(mainPage, IsAnimationEnabled);

                RemoveFromStack(page => !(page is TMainPage));
            }
            // no navigation has been done on this device yet, create a new Navigation Page
            else
            {
                // The previous non-navigation main page is cleaned before it is replaced.
                CleanView(Application.Current.MainPage);

                var newRootNavigationPage = new NavigationPage(mainPage)
                {
                    AutomationId = "navigationPage"
                };

                // Only UWP and iOS get custom bar colors. Other platforms keep the NavigationPage
                // defaults.
                switch (Device.RuntimePlatform)
                {
                    case Device.UWP:
                        newRootNavigationPage.BarBackgroundColor = ColorResources.DefaultHeaderBackground;
                        break;
                    case Device.iOS:
                        newRootNavigationPage.BarTextColor = ColorResources.DefaultHeaderTextColor;
                        break;
                }

                // Swipe-back handling is attached only to root pages created here.
                newRootNavigationPage.Popped += RootNavigationSwipePagePopped;

                Application.Current.MainPage = newRootNavigationPage;
            }

            // True signals that a new page was created, either pushed or made the new root.
            return new Tuple<TMainPage, bool>(mainPage, true);
        }

        /// <summary>
        /// Before a root NavigationPage exists, only main or tab targets, LoginPage and
        /// ForceAppUpdatePage can go ahead. Any other target is stored and replaces an earlier
        /// pending request, so at most one is kept.
        /// </summary>
        protected bool ShouldStorePendingNavigation(NavigationPage rootNavigationPage, NavigationTarget target, object parameter)
        {
            // Example: an IncidentPage request during startup with no root page is stored and
            // returns true, then replayed through ResolveAnyPendingNavigation. Once a root exists,
            // this always returns false.
            if (rootNavigationPage == null
                && !IsMainOrTab(target)
                && target != NavigationTarget.LoginPage
                && target != NavigationTarget.ForceAppUpdatePage)
            {
                PendingNavigation = new Tuple<NavigationTarget, object>(target, parameter);
                Logger.Verbose($"Not root navigation page. Stored a pending navigation request for {target}.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Posts the work to the UI thread and bridges its result or exception through a
        /// TaskCompletionSource. The returned task completes when the posted work finishes, not
        /// when it is queued.
        /// </summary>
        protected Task<T> InvokeOnMainThread<T>(Func<Task<T>> asyncTask)
        {
            var tcs = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var t = await asyncTask();
                    tcs.TrySetResult(t);
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Atomic test-and-set. Each true result must be paired with SetNotBusy, which the callers
        /// do in finally blocks.
        /// </summary>
        protected bool TrySetBusy()
        {
            lock (syncRoot)
            {
                if (isBusy)
                {
                    return false;
                }

                isBusy = true;
                return true;
            }
        }

        protected void SetNotBusy()
        {
            lock (syncRoot)
            {
                isBusy = false;
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Central gate for public navigation. CallerMemberName fills navigationActionName with the
        /// calling method's name, for example GoBack or CallCleanup, for the log messages.
        /// </summary>
        private async Task DoNavigation(
            Func<Task<bool>> navigationTask,
            NavigationTarget? navigationTarget = null,
            [CallerMemberName] string navigationActionName = null)
        {
            Logger.Verbose($"Request {navigationActionName} to {navigationTarget}");

            if (!TrySetBusy())
            {
                // Only LoginPage and ForceAppUpdatePage requests may wait, and only while the
                // running navigation's completion source is still pending. All other requests are
                // dropped.
                if ((navigationTarget == NavigationTarget.LoginPage || navigationTarget == NavigationTarget.ForceAppUpdatePage)
                    && enforceNavigationTaskCompletionSource != null
                    && !enforceNavigationTaskCompletionSource.Task.IsCompleted)
                {
                    await enforceNavigationTaskCompletionSource.Task;
                }
                else
                {
                    Logger.Verbose($"Service Busy! Can't {navigationActionName} to {navigationTarget} right now.");
                    return;
                }
            }

            try
            {
                // Created before any awaited step, so forced requests arriving during popup
                // dismissal already have something to wait on.
                enforceNavigationTaskCompletionSource = new TaskCompletionSource<bool>();

                // Open popups are closed first so they do not stay above the page being navigated
                // to.
                await DismissAllPopups();

                var result = await InvokeOnMainThread(navigationTask);

                var skipInfo = string.Empty;

                Logger.Verbose($"{navigationActionName} to {navigationTarget ?? CurrentPage} {(result ? "done" : "skipped")} {skipInfo}");
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so the callers' tasks always complete
                // normally.
                Logger.Error($"Failed to {navigationActionName}...", e);
            }
            finally
            {
                // Waiters are released before the busy flag is cleared, so a released forced
                // request resumes while isBusy is still set.
                enforceNavigationTaskCompletionSource.TrySetResult(true);
                SetNotBusy();
            }
        }

        /// <summary>
        /// Returns at once when no popup is open. Otherwise all popups are popped without animation
        /// on the main thread.
        /// </summary>
        private Task DismissAllPopups()
        {
            if (!PopupNavigation.Instance.PopupStack.Any())
            {
                return Task.CompletedTask;
            }

            return InvokeOnMainThread(async () =>
            {
                await PopupNavigation.Instance.PopAllAsync(false);

                return true;
            });
        }

        /// <summary>
        /// Async void message handler. View models are resumed one after another, root page first,
        /// then the selected tab.
        /// </summary>
        private async void AppDidEnterForeground(AppDidEnterForegroundMessage obj)
        {
            foreach (var vm in GetTopmostViewModels().Where(vm => vm != null))
            {
                await vm.Resume(null);
            }
        }

        /// <summary>
        /// Same order as on foreground, with each Suspend awaited before the next starts.
        /// </summary>
        private async void AppDidEnterBackground(AppDidEnterBackgroundMessage obj)
        {
            foreach (var vm in GetTopmostViewModels().Where(vm => vm != null))
            {
                await vm.Suspend();
            }
        }

        /// <summary>
        /// For as long as we don't implement a more "native" navigation, we cover the event from
        /// native back-swipes on single pages to let our in-app navigation flow know what's going on.
        /// </summary>
        /// <param name="sender">The NavigationPage instance</param>
        /// <param name="e">The event arguments</param>
        private async void RootNavigationSwipePagePopped(object sender, NavigationEventArgs e)
        {
            // Any Popped event raised while a navigation holds the busy flag, such as during
            // DoNavigation, ends here without further handling.
            if (!TrySetBusy())
            {
                return;
            }

            try
            {
                Logger.Verbose($"Swipe back from {e.Page.GetType().Name}");

                // The platform has already removed the page, so it is cleaned here before the
                // service updates its own state.
                CleanView(e.Page);

                // No pop and no animation, because the swipe already took the page off the stack.
                var result = await GoBackAsync(false, false);

                // Unlike GoBack, a null view model inside the result is not skipped here.
                result?.ForEach(vm => vm.Resume(null));
            }
            catch (Exception exception)
            {
                Logger.Error("Swipe back", exception);
            }
            finally
            {
                SetNotBusy();
            }
        }

        #endregion
    }
}
