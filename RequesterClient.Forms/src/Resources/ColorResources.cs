/*
 * Holds the app's shared Xamarin.Forms colors as static read-only fields, created once when the
 * class is first used. Brandable entries parse hex strings from the Core ColorStrings class, so a
 * rebrand changes those strings rather than this file; the other entries parse fixed hex literals.
 * Fields are initialized in declaration order, and one entry is derived from another field.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Resources
{
    public static class ColorResources
    {
        /// <summary>
        /// Each brand color is parsed from its ColorStrings entry at type initialization, so these
        /// fields always mirror whatever that Core class supplies.
        /// </summary>
        public static readonly Color BrandPrimaryColor = Color.FromHex(ColorStrings.BrandPrimaryColor);
        public static readonly Color BrandPrimaryColorSelected = Color.FromHex(ColorStrings.BrandPrimaryColorSelected);
        public static readonly Color BrandSecondaryColor = Color.FromHex(ColorStrings.BrandSecondaryColor);
        public static readonly Color BrandTertiaryColor = Color.FromHex(ColorStrings.BrandTertiaryColor);
        public static readonly Color BrandQuaternaryColor = Color.FromHex(ColorStrings.BrandQuaternaryColor);

        //NON-BRANDABLE COMMON COLORS - CHANGE IS NOT RECOMMENDED!
        public static readonly Color StaticBlack = Color.FromHex("#000000");
        public static readonly Color StaticDarkGray1 = Color.FromHex("#2C2C2C");
        public static readonly Color StaticDarkGray2 = Color.FromHex("#3d3d3d");
        public static readonly Color StaticDarkGray3 = Color.FromHex("#252525");
        public static readonly Color StaticLightGray = Color.FromHex("#E4E4E4");
        public static readonly Color StaticMidGray1 = Color.FromHex("#919191");
        /// <summary>
        /// FromHex reads eight digits as alpha then RGB, so this is black with alpha 0x96 (150 of
        /// 255, about 59% opaque), not an opaque gray.
        /// </summary>
        public static readonly Color StaticMidGray2 = Color.FromHex("#96000000");
        public static readonly Color StaticMidGray3 = Color.FromHex("#545454");
        public static readonly Color StaticRed = Color.FromHex("#721d0d");
        public static readonly Color StaticGreen = Color.FromHex("#43B446");
        public static readonly Color StaticWhite = Color.FromHex("#FFFFFF");
        public static readonly Color StaticWhite2 = Color.FromHex("#EDEDED");

        //annotations / marker colors - CHANGE IS NOT RECOMMENDED!
        public static readonly Color AnnotationPrimaryColor = Color.FromHex("#FF1ED8F5");
        public static readonly Color AnnotationSecondaryColor = Color.FromHex("#FF00FF30");
        public static readonly Color AnnotationTertiaryColor = Color.FromHex("#FFFF833D");

        //Other Colors
        public static readonly Color SeparatingLine = Color.FromHex("#E4E4E4");
        public static readonly Color ActionSheetSelectedColor = Color.FromHex(ColorStrings.ActionSheetSelectedColor);
        /// <summary>
        /// Several fields here and in the font section repeat the Static literals instead of
        /// referencing those fields, so editing a Static color leaves these copies unchanged.
        /// </summary>
        public static readonly Color CallHandlingPageBackground = Color.FromHex("#2C2C2C");
        public static readonly Color CallHandlingPageCancel = Color.FromHex("#721d0d");
        public static readonly Color ChatBubbleMineColor = Color.FromHex(ColorStrings.ChatBubbleMineColor);
        public static readonly Color ChatBubbleTheirsColor = Color.FromHex("#545454");
        public static readonly Color ChatMessageSeparatorColor = Color.FromHex("#E4E4E4");
        public static readonly Color DefaultBackgroundColor = Color.FromHex("#FFFFFF");
        public static readonly Color TabletEmptyBackgroundColor = Color.FromHex("#EDEDED");
        public static readonly Color TextInputDefaultBorder = Color.FromHex("#FFFFFF");
        public static readonly Color DefaultHeaderBackground = Color.FromHex("#FFFFFF");
        public static readonly Color AnnotationBackground = Color.FromHex("#2C2C2C");
        public static readonly Color NotificationBarColor = Color.FromHex(ColorStrings.NotificationBarColor);
        public static readonly Color SystemNotificationBarColor = Color.FromHex("#3d3d3d");
        /// <summary>
        /// Derived from StaticMidGray1, which must stay declared above this line: static
        /// initializers run in text order, so moving it below would make this read the field's
        /// default value instead of the gray. The gray is opaque, so its alpha of 1 becomes 0.35.
        /// </summary>
        public static readonly Color ArTrackingOverlayBackgroundColor = StaticMidGray1.MultiplyAlpha(0.35);
        public static readonly Color PreLoginPageBackground = Color.FromHex(ColorStrings.PreLoginPageBackground);


        //Font Color
        public static readonly Color DefaultTextColor = Color.FromHex("#000000");
        /// <summary>
        /// Uses the same semi-transparent black as StaticMidGray2, so subtext appears as a lighter
        /// shade of the text beneath it rather than a fixed gray.
        /// </summary>
        public static readonly Color DefaultSubtextColor = Color.FromHex("#96000000");
        public static readonly Color BrandedTextColor = Color.FromHex("#FFFFFF");
        public static readonly Color NotificationTextColor = Color.FromHex("#FFFFFF");
        public static readonly Color DefaultHeaderTextColor = Color.FromHex("#000000");
        public static readonly Color BrandedHeaderTextColor = Color.FromHex("#FFFFFF");
        public static readonly Color ListviewHeaderTextColor = Color.FromHex("#96000000");
        public static readonly Color ActionSheetFontColor = Color.FromHex("#3d3d3d");
        public static readonly Color ChatBubbleTheirsFontColor = Color.FromHex("#FFFFFF");
        public static readonly Color ChatBubbleMineFontColor = Color.FromHex("#FFFFFF");

    }
}
