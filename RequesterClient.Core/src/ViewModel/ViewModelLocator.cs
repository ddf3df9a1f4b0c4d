/*
 * Registers every view model type listed in a static table with the SimpleIoc default container.
 * It exposes each one through a property that resolves it from the container on every read. The
 * container's generic Register<T>(bool) is found by reflection and closed over each runtime type
 * in turn, because the types are only known as Type values. The constructor merges caller-supplied
 * types into the table, registers itself as IViewModelLocator, then registers every type without
 * cleanup. RegisterViewModels(true) first cleans up created instances and unregisters each type,
 * so later property reads get fresh instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.AccountData;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.ChangePassword;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.ContactProfile;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Debug;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Eula;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.FileViewer;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Loading;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Login;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.PairWithGlasses;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.ResetPassword;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.WebViewer;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    public class ViewModelLocator : IViewModelLocator
    {
        /// <summary>
        /// The extra types go into the static dictionary shared by all locator instances.
        /// Dictionary.Add throws ArgumentException for a key already present. Passing a type
        /// already in the table, or building a second locator with the same extra types, therefore
        /// fails.
        /// </summary>
        public ViewModelLocator(Dictionary<Type, bool> viewModelTypes = null)
        {
            if (viewModelTypes != null)
            {
                foreach (var viewModelType in viewModelTypes)
                {
                    ViewModelTypes.Add(viewModelType.Key, viewModelType.Value);
                }
            }

            // Registers a factory that returns this very instance, so resolving IViewModelLocator
            // yields this locator.
            SimpleIoc.Default.Register<IViewModelLocator>(() => this);

            // Passes false so no cleanup or unregister pass runs before the first registration.
            RegisterViewModels(false);
        }

        /// <summary>
        /// Keys are the types to register. Each value is forwarded as the bool argument of
        /// SimpleIoc's Register&lt;T&gt;(bool), which decides whether the instance is created
        /// immediately. Every entry here uses false, so instances are created lazily on first
        /// resolve. The dictionary is static and mutable, and the constructor can add to it.
        /// </summary>
        private static readonly Dictionary<Type, bool> ViewModelTypes = new Dictionary<Type, bool>
        {
            // Global page
            {typeof(AppViewModel), false},

            // Login pages
            {typeof(LoginViewModel), false},
            {typeof(SafetyInstructionViewModel), false},
            {typeof(RegistrationPersonalDataViewModel), false},
            {typeof(RegistrationAccountDataViewModel), false},

            // MainPage pages
            {typeof(MainViewModel), false},
            {typeof(ProfileViewModel), false},
            {typeof(IncidentViewModel), false},

            // Contact pages
            {typeof(ContactProfileViewModel), false},
            {typeof(ConferenceViewModel), false},

            //CallHandling Pages
            {typeof(EndedCallViewModel), false},
            {typeof(IncomingCallViewModel), false},
            {typeof(OutgoingCallViewModel), false},


            // AddContacts pages
            {typeof(AddContactsViewModel), false},
            {typeof(Incidents.AddParticipantsViewModel), false},
            {typeof(AccountDataViewModel), false},

            // Media preview pages
            {typeof(VideoPreviewViewModel), false},
            {typeof(SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media.ImagePreviewViewModel), false},

            // ChangePassword pages
            {typeof(ChangePasswordViewModel), false},

            {typeof(FileListViewModel), false},
            {typeof(LibraryListViewModel), false},

            {typeof(ContactDetailsViewModel), false},
            
            {typeof(DebugViewModel), false},
            {typeof(LicenseListViewModel), false},
            {typeof(WebViewerViewModel), false},
            {typeof(ImprintViewModel), false},
            {typeof(ResetPasswordViewModel), false},
            {typeof(LoadingViewModel), false},
            {typeof(IncidentDetailViewModel), false},
            {typeof(IncidentParticipantsViewModel), false},
            {typeof(PairWithGlassesViewModel), false},

            {typeof(EulaViewModel), false},
            {typeof(ForceAppUpdatePageViewModel), false},

            {typeof(SettingsViewModel), false},
            {typeof(ContactListViewModel), false},
            {typeof(IncidentListViewModel), false},
            {typeof(IncidentCreationViewModel), false},
            {typeof(RegistrationByInvitePersonalDataViewModel), false},
            {typeof(RegistrationByInviteAccountDataViewModel), false},
            {typeof(PasswordGuidelinesViewModel), false},
            {typeof(NetworkStatusViewModel), false}

        };

        /// <summary>
        /// With cleanRegister true, existing instances are cleaned up and every type is
        /// unregistered first. The container then builds new instances on the next resolve.
        /// </summary>
        public void RegisterViewModels(bool cleanRegister)
        {
            if (cleanRegister)
            {
                UnregisterViewModels();
            }

            // The reflected method is looked up once per call, then closed over each type inside
            // the loop.
            var method = GetRegisterMethod();
            foreach (var viewModelType in ViewModelTypes)
            {
                // MakeGenericMethod turns Register<T>(bool) into the concrete Register for this
                // type. Invoke passes the table's bool as the single argument.
                method.MakeGenericMethod(viewModelType.Key).Invoke(SimpleIoc.Default, new object[] { viewModelType.Value });
            }
        }

        /// <summary>
        /// For each table type, Cleanup is called on an already created instance when it derives
        /// from BaseViewModel. The type is then unregistered whether or not an instance existed.
        /// </summary>
        private void UnregisterViewModels()
        {
            var unregisterMethod = GetUnregisterMethod();
            var containsCreatedMethod = GetContainsCreatedMethod();
            foreach (var viewModelType in ViewModelTypes)
            {
                // Checking ContainsCreated<T>() first keeps GetInstance from building a new
                // instance only to clean it up.
                if ((bool)containsCreatedMethod.MakeGenericMethod(viewModelType.Key).Invoke(SimpleIoc.Default, null))
                {
                    (SimpleIoc.Default.GetInstance(viewModelType.Key) as BaseViewModel)?.Cleanup();
                }
                unregisterMethod.MakeGenericMethod(viewModelType.Key).Invoke(SimpleIoc.Default, null);
            }
        }

        /// <summary>
        /// Single throws InvalidOperationException unless exactly one parameterless generic
        /// Unregister exists on SimpleIoc. The empty-parameter filter excludes overloads that take
        /// an instance or a key.
        /// </summary>
        private static MethodInfo GetUnregisterMethod()
        {
            return typeof(SimpleIoc).GetRuntimeMethods().Single(m =>
                m.Name == "Unregister" &&
                m.IsGenericMethod && !m.GetParameters().Any());
        }

        /// <summary>
        /// The same rule applies here. It selects ContainsCreated&lt;T&gt;() without a key
        /// argument.
        /// </summary>
        private static MethodInfo GetContainsCreatedMethod()
        {
            return typeof(SimpleIoc).GetRuntimeMethods().Single(m =>
                m.Name == "ContainsCreated" &&
                m.IsGenericMethod && !m.GetParameters().Any());
        }



        /// <summary>
        /// The filter narrows to one generic argument and exactly one bool parameter. This picks
        /// Register&lt;TClass&gt;(bool) over the overloads taking factories, keys or two type
        /// arguments. Single throws if the match is not unique.
        /// </summary>
        private static MethodInfo GetRegisterMethod()
        {
            return typeof(SimpleIoc).GetRuntimeMethods().Single(m =>
                m.Name == "Register" &&
                m.IsGenericMethod &&
                m.GetGenericArguments().Length == 1 &&
                m.GetParameters().Length == 1 &&
                m.GetParameters().Any(p => p.ParameterType == typeof(bool)));
        }

        /// <summary>
        /// Global page
        /// </summary>
        public IAccountManager Account => SimpleIoc.Default.GetInstance<IAccountManager>();
        /// <summary>
        /// Each property resolves on every read. SimpleIoc returns the same default instance per
        /// type until the type is unregistered, so after RegisterViewModels(true) these reads
        /// return new instances.
        /// </summary>
        public AppViewModel App => SimpleIoc.Default.GetInstance<AppViewModel>();
        /// <summary>
        /// Login pages
        /// </summary>
        public LoginViewModel LoginPage => SimpleIoc.Default.GetInstance<LoginViewModel>();
        public SafetyInstructionViewModel SafetyInstructionPage => SimpleIoc.Default.GetInstance<SafetyInstructionViewModel>();
        public RegistrationPersonalDataViewModel RegistrationPersonalDataPage => SimpleIoc.Default.GetInstance<RegistrationPersonalDataViewModel>();
        public RegistrationAccountDataViewModel RegistrationAccountDataPage => SimpleIoc.Default.GetInstance<RegistrationAccountDataViewModel>();
        public RegistrationByInvitePersonalDataViewModel RegistrationByInvitePersonalDataPage => SimpleIoc.Default.GetInstance<RegistrationByInvitePersonalDataViewModel>();
        public RegistrationByInviteAccountDataViewModel RegistrationByInviteAccountDataPage => SimpleIoc.Default.GetInstance<RegistrationByInviteAccountDataViewModel>();
        /// <summary>
        /// MainPage pages
        /// </summary>
        public MainViewModel MainPage => SimpleIoc.Default.GetInstance<MainViewModel>();
        public ProfileViewModel ProfilePage => SimpleIoc.Default.GetInstance<ProfileViewModel>();
        public ContactProfileViewModel ContactProfilePage => SimpleIoc.Default.GetInstance<ContactProfileViewModel>();
        public IncidentViewModel IncidentPage => SimpleIoc.Default.GetInstance<IncidentViewModel>();
        /// <summary>
        /// CallHandling pages
        /// </summary>
        public ConferenceViewModel ConferencePage => SimpleIoc.Default.GetInstance<ConferenceViewModel>();
        public IncomingCallViewModel IncomingCallPage => SimpleIoc.Default.GetInstance<IncomingCallViewModel>();
        public EndedCallViewModel EndedCallPage => SimpleIoc.Default.GetInstance<EndedCallViewModel>();
        public OutgoingCallViewModel OutgoingCallPage => SimpleIoc.Default.GetInstance<OutgoingCallViewModel>();

        public SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts.AddContactsViewModel AddContactsPage => SimpleIoc.Default.GetInstance<SelmeVex.TeleService.RequesterClient.Core.ViewModel.Contacts.AddContactsViewModel>();
        /// <summary>
        /// Qualified with its namespace to select the Incidents variant of
        /// AddParticipantsViewModel.
        /// </summary>
        public Incidents.AddParticipantsViewModel AddParticipantsPage => SimpleIoc.Default.GetInstance<Incidents.AddParticipantsViewModel>();
        public AccountDataViewModel AccountDataPage => SimpleIoc.Default.GetInstance<AccountDataViewModel>();
  
        /// <summary>
        /// Media preview pages
        /// </summary>
        public VideoPreviewViewModel VideoPreviewPage => SimpleIoc.Default.GetInstance<VideoPreviewViewModel>();
        public SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media.ImagePreviewViewModel ImagePreviewPage => SimpleIoc.Default.GetInstance<SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media.ImagePreviewViewModel>();
        /// <summary>
        /// ChangePassword pages
        /// </summary>
        public ChangePasswordViewModel ChangePasswordPage => SimpleIoc.Default.GetInstance<ChangePasswordViewModel>();

        public FileListViewModel FileViewer => SimpleIoc.Default.GetInstance<FileListViewModel>();
        public LibraryListViewModel Library => SimpleIoc.Default.GetInstance<LibraryListViewModel>();
        public ContactDetailsViewModel ContactDetailsPage => SimpleIoc.Default.GetInstance<ContactDetailsViewModel>();
        public DebugViewModel DebugPage => SimpleIoc.Default.GetInstance<DebugViewModel>();
        public LicenseListViewModel LicenseListPage => SimpleIoc.Default.GetInstance<LicenseListViewModel>();
        public WebViewerViewModel WebViewerPage => SimpleIoc.Default.GetInstance<WebViewerViewModel>();
        public ImprintViewModel ImprintPage => SimpleIoc.Default.GetInstance<ImprintViewModel>();
        public ResetPasswordViewModel ResetPasswordPage => SimpleIoc.Default.GetInstance<ResetPasswordViewModel>();
        public LoadingViewModel LoadingPage => SimpleIoc.Default.GetInstance<LoadingViewModel>();
        public IncidentDetailViewModel IncidentDetailPage => SimpleIoc.Default.GetInstance<IncidentDetailViewModel>();
        public IncidentParticipantsViewModel IncidentParticipantsPage => SimpleIoc.Default.GetInstance<IncidentParticipantsViewModel>();
        public PairWithGlassesViewModel PairWithGlassesPage => SimpleIoc.Default.GetInstance<PairWithGlassesViewModel>();

        public EulaViewModel EulaPage => SimpleIoc.Default.GetInstance<EulaViewModel>();
        public ForceAppUpdatePageViewModel ForceAppUpdatePage => SimpleIoc.Default.GetInstance<ForceAppUpdatePageViewModel>();

        public SettingsViewModel SettingsPage => SimpleIoc.Default.GetInstance<SettingsViewModel>();
        public ContactListViewModel ContactListPage => SimpleIoc.Default.GetInstance<ContactListViewModel>();
        public IncidentListViewModel IncidentListPage => SimpleIoc.Default.GetInstance<IncidentListViewModel>();
        public IncidentCreationViewModel IncidentCreationPage => SimpleIoc.Default.GetInstance<IncidentCreationViewModel>();
        public PasswordGuidelinesViewModel PasswordGuidelinesPage => SimpleIoc.Default.GetInstance<PasswordGuidelinesViewModel>();
        /// <summary>
        /// Apart from IAccountManager, every type resolved by these properties has an entry in
        /// ViewModelTypes, which is how it gets registered.
        /// </summary>
        public NetworkStatusViewModel NetworkStatusPage => SimpleIoc.Default.GetInstance<NetworkStatusViewModel>();
    }
}
