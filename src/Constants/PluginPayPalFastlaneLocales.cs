/*
 * Holds the localization resource keys the plug-in uses for a payment error label and for a failed
 * checkout order.
 */
namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Constants
{
    /// <summary>
    /// Locale resource keys
    /// </summary>
    public static class PluginPayPalFastlaneLocales
    {
        public const string PaymentErrorLabel = "Plugins.MelveVo.PayPalFastlaneCheckout.PaymentError";

        public const string CheckoutOrderFailed = "Plugins.MelveVo.PayPalFastlaneCheckout.CheckoutOrderFailed";
    }
}
