/*
 * Enumerates every page the navigation service can target. Members take sequential values from
 * zero, so Undefined is the value of an unset field, and inserting a member shifts the numbers of
 * all members after it.
 */
namespace SelmeVex.TeleService.RequesterClient.Core

{

    /// <summary> Defines the possible navigation targets. </summary>

    public enum NavigationTarget

    {

        /// <summary> Undefined navigation target </summary>

        Undefined,

        /// <summary>
        /// Values follow declaration order: LoginPage is 1, RegistrationPersonalDataPage 2 and
        /// MainPage 3.
        /// </summary>
        LoginPage,

        RegistrationPersonalDataPage,

        MainPage,

        MainPageContactsPage,

        MainPageIncidentsPage,

        ProfilePage,

        ProfilePageOnlineStatusSubmenu,

        ContactProfilePage,

        IncidentPage,

        ConferencePage,

        IncomingCallPage,

        OutgoingCallPage,

        AddContactsPage,

        AccountDataPage,

        VideoPreviewPage,

        ChangePasswordPage,

        FileViewerPage,

        ImagePreviewPage,

        ContactDetailsPage,

        MainPageLibraryPage,

        ModalPage,

        SafetyInstructionPage,

        DebugPage,

        LicenseListPage,

        WebViewerPage,

        ImprintPage,

        EndedCallPage,

        ResetPasswordPage,

        IncidentDetailPage,

        IncidentParticipantsPage,

        AddParticipantsPage,

        PairWithGlassesPage,

        EulaPage,

        ForceAppUpdatePage,

        SettingsPage,

        IncidentCreationPage,

        RegistrationByInvitePersonalDataPage,

        RegistrationByInviteAccountDataPage,

        RegistrationAccountDataPage,

        PasswordGuidelinesPage,

        PasswordGuidelinesByInvitePage,

        NetworkStatusPage

    }

}
