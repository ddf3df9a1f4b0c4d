using System;

namespace TeleService.Shared.Permissions
{
    /// <summary>
    /// Each member is one bit, and its PermissionValue character is what gets stored in permission
    /// strings, so a character must stay unique and must never be reassigned once strings exist.
    /// </summary>
    [Flags]
    public enum Permission
    {
        /// <summary>
        /// None carries no PermissionValue, so the helpers skip it when building character lists
        /// and validating strings.
        /// </summary>
        None = 0, //If using more than 30 permissions, we need to change converter to use strings instead of ints, because enum will turn into long.

        /// <summary>
        /// Combined values parse by OR-ing bits; for example the string "ab" parses to
        /// IncidentCreate | IncidentChangeState, which is 1 | 2 = 3.
        /// </summary>
        [PermissionDescription("Create Incident")]
        [PermissionValue('a')]
        IncidentCreate = 1 << 0, //Check for create anonymous incident (supersedes IncidentCreateImmediate)
        [PermissionDescription("Incident state behavior")]
        [PermissionValue('b')]
        IncidentChangeState = 1 << 1, // Create / Accept / Close Incident
        [PermissionDescription("Incident Handover (change owner)")]
        [PermissionValue('c')]
        IncidentChangeOwner = 1 << 2, // Handover, Permanent Handover
        [PermissionDescription("Change user details for other users")]
        [PermissionValue('d')]
        ChangeDetailsForOtherUser = 1 << 3,
        [PermissionDescription("Create user account for other users")]
        [PermissionValue('e')]
        CreateAccountForOtherUser = 1 << 4,
        [PermissionDescription("Create own account")]
        [PermissionValue('f')]
        CreateAccountForYourself = 1 << 5,
        [PermissionDescription("Search Users")]
        [PermissionValue('g')]
        SearchUsers = 1 << 6,
        [PermissionDescription("Search Users Extended")]
        [PermissionValue('h')]
        SearchUsersExtended = 1 << 7, //Searching For users with More than first and last name
        [PermissionDescription("Add / Remove Users to / from Contacts")]
        [PermissionValue('i')]
        ContactsAddForYourself = 1 << 8,
        [PermissionDescription("Add Contacts for other users")]
        [PermissionValue('j')]
        ContactsAddForOtherUser = 1 << 9,
        [PermissionDescription("View profile data of non-contacts")]
        [PermissionValue('k')]
        ViewProfile = 1 << 10, //Viewing User Details (inside or outside incident)
        [PermissionDescription("View profile data of contact")]
        [PermissionValue('l')]
        ViewProfileContactsOnly = 1 << 11, //Viewing User Details relative to contacts
        [PermissionDescription("Ad-hoc calls outside an incident")]
        [PermissionValue('m')]
        CallOutsideIncident = 1 << 12,
        [PermissionDescription("Using app without activated device")]
        [PermissionValue('n')]
        AppUseNoActiveDevice = 1 << 13, // Do not block using App if does not have attached device, which is normally needed for when on call

        [PermissionDescription("Add / remove other user to incident participants")]
        [PermissionValue('o')]
        ParticipantsManage = 1 << 14, // Assigning other participants to incident, and removing them from incident
        [PermissionDescription("Forward call")]
        [PermissionValue('p')]
        CallForward = 1 << 15,
        [PermissionDescription("Admin portal access")]
        [PermissionValue('q')]
        AdminAccess = 1 << 16,
        [PermissionDescription("Manage Roles and Policies (SuperAdmin only)")]
        [PermissionValue('r')]
        RolesAndPermissionsManage = 1 << 17, // Create / Update / Delete roles and policies
        [PermissionDescription("Allow non-participant access incident")]
        [PermissionValue('s')]
        AccessIncidentNonParticipant = 1 << 18, // View incident and time line,
        [PermissionValue('t')]
        [PermissionDescription("Can Leave Incident")]
        CanLeaveIncident = 1 << 19,
        [PermissionDescription("Manage Templates")]
        [PermissionValue('u')]
        TemplatesManage = 1 << 20, // Create, edit and delete incident templates
        [PermissionDescription("Invite user with no account")]
        [PermissionValue('v')]
        InviteUserWithNoAccount = 1 << 21, // Permission to invite user with no account
        [PermissionDescription("Check account state (is it locked, etc.)")]
        [PermissionValue('w')]
        CheckAccountState = 1 << 22, // see if someone's account is banned.
        [PermissionDescription("Unlock account")]
        [PermissionValue('x')]
        UnlockAccount = 1 << 23, // Unlock an account.
        [PermissionDescription("Delete Users")]
        [PermissionValue('y')]
        DeleteUser = 1 << 24, // Optional user permission to be able to delete other users
        [PermissionDescription("Delete Files")]
        [PermissionValue('z')]
        DeleteFile = 1 << 25, // Optional user permission to be able to delete files
        /// <summary>
        /// The letters a to z are all taken, so this member uses a digit; a new member needs a
        /// fresh character and the next free bit.
        /// </summary>
        [PermissionDescription("Archive Incidents")]
        [PermissionValue('1')]
        ArchiveIncidents = 1 << 26, // Permission to archive or unarchive incidents
        [PermissionDescription("Delete own files in chat")]
        [PermissionValue('2')]
        DeleteOwnFilesInChat = 1 << 27,
        [PermissionDescription("Contact details (list)")]
        [PermissionValue('3')]
        ContactDetailsList = 1 << 28,
        [PermissionDescription("Contact details (create user)")]
        [PermissionValue('4')]
        ContactDetailsCreateUser = 1 << 29,
        [PermissionDescription("Remove incident participants")]
        [PermissionValue('5')]
        RemoveIncidentParticipants = 1 << 30,
        //NOTE: The key reference sheet needs to be updated when you change anything in here
    }
}
