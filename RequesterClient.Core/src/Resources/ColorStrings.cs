namespace SelmeVex.TeleService.RequesterClient.Core.Resources
{
    /// <summary>
    /// Resource for hex color codes
    /// </summary>
    public static class ColorStrings
    {
        /// <summary>
        /// Colors used to distinguish call participants
        /// </summary>
        public static readonly string[] CallParticipantColors =
        {
            "#FFA469",
            "#FA006C",
            "#689CFF",
            "#69FFC6",
            "#e5c07d",
            "#910182",
            "#f2f2ad",
            "#b7dbd0",
            "#166c4e",
            "#bdabb9",
            "#fb4536",
            "#88a0d7",
            "#497187",
            "#c3c0d6",
        };

        /// <summary>
        /// Static color black, does not depend on branding
        /// </summary>
        public const string StaticBlack = "#000000";

        /// <summary>
        /// Static color dark gray, does not depend on branding
        /// </summary>
        public const string StaticDarkGray1 = "#2C2C2C";

        /// <summary>
        /// Static color dark gray, does not depend on branding
        /// </summary>
        public const string StaticDarkGray2 = "#3d3d3d";

        /// <summary>
        /// Static color dark gray, does not depend on branding
        /// </summary>
        public const string StaticDarkGray3 = "#252525";

        /// <summary>
        /// Static color light gray, does not depend on branding
        /// </summary>
        public const string StaticLightGray = "#E4E4E4";

        /// <summary>
        /// Static color gray, does not depend on branding
        /// </summary>
        public const string StaticMidGray1 = "#919191";

        /// <summary>
        /// Static color gray, does not depend on branding
        /// </summary>
        public const string StaticMidGray2 = "#96000000";

        /// <summary>
        /// Static color gray, does not depend on branding
        /// </summary>
        public const string StaticMidGray3 = "#545454";

        /// <summary>
        /// Static color red, does not depend on branding
        /// </summary>
        public const string StaticRed = "#721d0d";

        /// <summary>
        /// Static color green, does not depend on branding
        /// </summary>
        public const string StaticGreen = "#43B446";

        /// <summary>
        /// Static color white, does not depend on branding
        /// </summary>
        public const string StaticWhite = "#FFFFFF";

        /// <summary>
        /// Static color off white, does not depend on branding
        /// </summary>
        public const string StaticWhite2 = "#EDEDED";

        /// <summary>
        /// Hardcoded annotation primary color
        /// </summary>
        public const string AnnotationPrimaryColor = "#FF1ED8F5";

        /// <summary>
        /// Hardcoded annotation secondary color
        /// </summary>
        public const string AnnotationSecondaryColor = "#FF00FF30";

        /// <summary>
        /// Hardcoded annotation tertiary color
        /// </summary>
        public const string AnnotationTertiaryColor = "#FFFF833D";

         /// <summary>
        /// Brand primary
        /// </summary>
        public static string BrandPrimaryColor 
        {
            // Stays null until Init runs, so every derived colour below that reads it is null
            // before then.
            get; 
            set;
        }

        /// <summary>
        /// Brand primary (selected)
        /// </summary>
        public static string BrandPrimaryColorSelected
        {
            // Read through ActionSheetSelectedColor, which follows later changes because it is a
            // getter, not a copy.
            get;
            set;
        }

        /// <summary>
        /// Brand secondary
        /// </summary>
        public static string BrandSecondaryColor 
        {
            // Nothing shown reads this; unlike the other brand colours it has no derived alias in
            // this class.
            get; 
            set;
        }

        /// <summary>
        /// Brand tertiary
        /// </summary>
        public static string BrandTertiaryColor 
        {
            // NotificationBarColor returns this value on each read, so a later Init call changes
            // it as well.
            get; 
            set;
        }

        /// <summary>
        /// Brand quaternary
        /// </summary>
        public static string BrandQuaternaryColor
        {
            // PreLoginPageBackground reads this on every access; it holds null until Init has run.
            get;
            set;
        }

        /// <summary>
        /// Separating line
        /// </summary>
        public const string SeparatingLine = StaticLightGray;

        /// <summary>
        /// Notification bar gradient end color
        /// </summary>
        public static string NotificationBarColor => BrandTertiaryColor;

        /// <summary>
        /// Action sheet cancel button color
        /// </summary>
        public const string CallHandlingPageCancel = StaticRed;

        /// <summary>
        /// Action sheet selected option color
        /// </summary>
        public static string ActionSheetSelectedColor => BrandPrimaryColorSelected;

        /// <summary>
        /// Chat bubble color (yours)
        /// </summary>
        public static string ChatBubbleMineColor => BrandPrimaryColor;

        /// <summary>
        /// Chat bubble color (theirs, rest devices)
        /// </summary>
        public const string ChatBubbleTheirsColor = StaticMidGray3;

        /// <summary>
        /// Chat caption text separating line color
        /// </summary>
        public const string ChatMessageSeparatorColor = StaticLightGray;

        /// <summary>
        /// Default background color
        /// </summary>
        public const string DefaultBackgroundColor = StaticWhite;

        /// <summary>
        /// Iplad background color for empty fields
        /// </summary>
        public const string TabletEmptyBackgroundColor = StaticWhite2;

        /// <summary>
        /// Default textinput border
        /// </summary>
        public const string TextInputDefaultBorder = StaticWhite;

        /// <summary>
        ///  Default header background
        /// </summary>
        public const string DefaultHeaderBackground = StaticWhite;

        /// <summary>
        /// Background color on annotation page
        /// </summary>
        public const string AnnotationBackground = StaticDarkGray1;

        /// <summary>
        /// Color on annotation page
        /// </summary>
        public const string SystemNotificationBarColor = StaticDarkGray2;

        /// <summary>
        /// Background color on call handling page
        /// </summary>
        public const string CallHandlingPageBackground = StaticDarkGray1;

        /// <summary>
        /// Pre-login page background
        /// </summary>
        public static string PreLoginPageBackground => BrandQuaternaryColor;

        /// <summary>
        /// Default textfield color
        /// </summary>
        public const string DefaultTextColor = StaticBlack;

        /// <summary>
        /// Default subtext color
        /// </summary>
        public const string DefaultSubtextColor = StaticMidGray2;

        /// <summary>
        /// Text color on branded background
        /// </summary>
        public const string BrandedTextColor = StaticWhite;

        /// <summary>
        /// Default text color in navigatio bar
        /// </summary>
        public const string DefaultHeaderTextColor = StaticBlack;

        /// <summary>
        /// Same value as BrandedTextColor; branded headers use white text whatever brand colours
        /// Init sets.
        /// </summary>
        public const string BrandedHeaderTextColor = StaticWhite;

        /// <summary>
        /// Action sheet color
        /// </summary>
        public const string ActionSheetFontColor = StaticDarkGray2;



        /// <summary>
        /// Chat bubble text color (theirs)
        /// </summary>
        public const string ChatBubbleTheirsFontColor = StaticWhite;

        /// <summary>
        /// Chat bubble text color (yours)
        /// </summary>
        public const string ChatBubbleMineFontColor = StaticWhite;

        /// <summary>
        /// Fixed white, while the bar behind it takes the brand tertiary colour, so a light
        /// tertiary gives poor contrast.
        /// </summary>
        public const string NotificationTextColor = StaticWhite;

        /// <summary>
        /// Listview header textcolor
        /// </summary>
        public const string ListviewHeaderTextColor = StaticMidGray2;

        /// <summary>
        /// Initializes the colors 
        /// </summary>
        /// <param name="primary">Primary branding color.</param>
        /// <param name="primarySelected">Primary branding color (selected)</param>
        /// <param name="secondary">Secondary branding color.</param>
        /// <param name="tertiary">Tertiary branding color.</param>
        /// <param name="quaternary">Quaternary branding color.</param>
        public static void Init(string primary, string primarySelected, string secondary, string tertiary, string quaternary)
        {
            // All five values are stored as given with no format check; a null or malformed string
            // reaches every page that reads these colours.
            BrandPrimaryColor = primary;
            BrandPrimaryColorSelected = primarySelected;
            BrandSecondaryColor = secondary;
            BrandTertiaryColor = tertiary;
            // Calling Init again replaces all five, and the derived getters pick up the new values
            // at once because they are expression-bodied.
            BrandQuaternaryColor = quaternary;
        }
    }
}
