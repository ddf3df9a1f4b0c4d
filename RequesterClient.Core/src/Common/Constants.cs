namespace SelmeVex.TeleService.RequesterClient.Core.Common

{
    /// <summary> Defines constant variables. </summary>

    // ReSharper disable InconsistentNaming

    public static class Constants

    {

        /// <summary> Timeout in seconds until the call is timed out </summary>

        public const int CallTimeoutInSeconds = 30;



        /// <summary>
        /// Page size for paged requests.
        /// </summary>
        public const int RequestPagingCount = 25;



        /// <summary> Max length of a chat message on the server ( and soon the clients ) </summary>

        public const int MaxChatMessageLength = 5000;



        /// <summary> Max number of lines that can be visualized on the chat entry without the need of a scrollbar.. </summary>

        public const int MaxChatEntryLines = 5;



        /// <summary>
        /// Appended to a channel to form its call room.
        /// </summary>
        public const string CallRoomSuffix = "/call";

        /// <summary>
        /// Keys for records bound through ISignalling.Bind that describe this client to other
        /// peers.
        /// </summary>
        public const string RecordKeyUserId = "RecordKeyUserId";

        public const string RecordKeyInstanceIdKey = "RecordKeyInstanceId";

        public const string RecordKeyScreenShareClient = "ScreenShareClient";

        public const string RecordKeyModerator = "Moderator";

        public const string RecordKeyIsGlass = "IsGlass";

        public const string RecordKeyIsHoloLens = "IsHoloLens";

        public const string RecordKeyCallProtocolVersion = "CallProtocolVersion";



        /// <summary>
        /// Suffixes for the channels of a paired device.
        /// </summary>
        public const string PairedDeviceChannelSuffix = "/paireddevice";

        public const string PairedDeviceCallChannelSuffix = "/paireddevice/call";



        /// <summary>
        /// Keys of locally stored settings. Renaming a key loses the stored value.
        /// </summary>
        public const string EULAAcceptedSettingsKey = "EULAAccepted";

        public const string EULAResourceName = "eula.html";

        public const string EULAViewResourceName = "eula_view.html";



        public const string DefaultLineEnding = "\n";



        public const string ChatFontSizeSettingsKey = "ChatFontSizeSettings";



        public const string DatabaseFileName = "TeleService.db3";



        public const string LogFileName = "log.txt";



        /// <summary>
        /// Server response texts that are matched literally.
        /// </summary>
        public const string PasswordResetRequiredResponseDescription = "password_reset_enabled";



        public const string AccountLockedOutResponseDescription = "locked_out";



        public const string NotAuthorisedResponseMessage = "invalid_grant";



        public const string BadgeIncidentListKey = "BadgeIncidentList";

        public const string EnvironmentSettingsKey = "environments";



        public const string PushRegistrationSettingsKey = "pushregistrationid";



        public const string ArAnnotationsSettingsKey = "ArAnnotationsEnabled";



        /// <summary>
        /// Timeout for connectivity checks.
        /// </summary>
        public const int ConnectivityRequestTimeout = 5000;



        public const uint DefaultAnimationLength = 250;



        public const string IncidentListFilterKey = "IncidentListFilter";



        /// <summary>
        /// Limits for AR pointers. At most 16 anchors are kept.
        /// </summary>
        public const int ArPointerRadius = 20;



        public const int ArMinimumSuccessTrackingTime = 3000;



        public const int MaxArAnchorCount = 16;



        /// <summary>
        /// Maximum avatars shown before the rest are collapsed: 5 on call pages, 3 on phone
        /// incident pages, 6 on tablet incident pages.
        /// </summary>
        public const int MaxDisplayAvatarsCallPages = 5;



        public const int MaxDisplayAvatarsIncidentPhone = 3;



        public const int MaxDisplayAvatarsIncidentTablet = 6;

    }

    // ReSharper restore InconsistentNaming

}
