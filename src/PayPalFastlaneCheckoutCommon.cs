/*
 * Fixed string values for the PayPal button colours and shapes. Install writes blue and rect into
 * the plugin settings as these literal strings.
 */
namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// PayPal button colours and shapes
    /// </summary>
    public static class PayPalFastlaneCheckoutCommon
    {
        public const string ButtonColorGold = "gold";
        public const string ButtonColorBlue = "blue";
        public const string ButtonColorSilver = "silver";
        public const string ButtonColorWhite = "white";
        public const string ButtonColorBlack = "black";

        public const string ButtonShapePill = "pill";
        public const string ButtonShapeRectangle = "rect";
    }
}
