namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// Plugin constants
    /// </summary>
    public static class PayPalFastlaneCheckoutDefaults
    {
        /// <summary>
        /// Default value for ShowShoppingCart settings
        /// </summary>
        public static string ShowShoppingCart => "disabled";

        /// <summary>
        /// Default value for SkipFastlaneAddressPrefill settings
        /// </summary>
        public static string SkipFastlaneAddressPrefill => "default";

        /// <summary>
        /// Gets the default cache duration (in minutes) for shipping options.
        /// </summary>
        public static int DefaultShippingOptionsCacheMinutes => 15;

        /// <summary>
        /// Gets the maximum allowed cache duration (in minutes) for shipping options.
        /// </summary>
        public static int MaxShippingOptionsCacheMinutes => 60 * 24; // 1 day

        /// <summary>
        /// Default value for payment method name
        /// </summary>
        public static string DefaultPaymentMethodName => "PayPal Card Payment";

        public static string DefaultCheckoutBrandColor => "black";

        /// <summary>
        /// A hex colour (#rgb or #rrggbb) or a colour name
        /// </summary>
        public static string CheckoutColorRegexPattern => "^(#[0-9a-fA-F]{3}|#[0-9a-fA-F]{6}|[a-zA-Z]{3,20})$";

        /// <summary>
        /// Route name of the checkout page
        /// </summary>
        public static string CheckoutRouteName => "PayPalFastlaneCheckout";

        public static string OrderStatusApproved => "APPROVED";

        public static string PaypalMissingSummaryError => "The PayPal capture has no status";

        public static string SettingsAllAsDictionaryCachePrefix => "Nop.setting.";

        #region Views and host admin pages

        public static string DeferredPrefix => "~/Plugins/Misc.PayPalFastlaneCheckout/Views/";

        public static string DeferredSuffix => ".cshtml";

        public static string ViewPath => "Configure";

        public static string InstallPayPalFastlaneCheckoutControllerName => "List";

        public static string LocalPluginControllerName => "Plugin";

        public static string PayPalFastlaneCheckoutPluginArea => "Admin";

        #endregion

        #region Payment Logo defaults

        /// <summary>
        /// Payment method logo source: built-in card logos
        /// </summary>
        public static string PaymentMethodLogoCards => "cards";

        /// <summary>
        /// Payment method logo source: use plugin-provided image path
        /// </summary>
        public static string PaymentMethodLogoPlugin => "plugin";

        /// <summary>
        /// Payment method logo source: no logo should be displayed
        /// </summary>
        public static string PaymentMethodLogoNone => "none";

        #endregion

        #region Address validation

        /// <summary>
        /// System name of the PayPal address validation plugin
        /// </summary>
        public static string AddressValidationSystemName => "PayPal.AddressValidation";

        /// <summary>
        /// Store(request) attribute to enable PayPal address validation
        /// </summary>
        public static string AddressValidationEnabledSettingKey => "PayPalAddressValidationEnabled";

        /// <summary>
        /// Key for storing address validation request payload in HttpContext.Items
        /// </summary>
        public static string AddressValidationRequestItemKey => "PayPal_AddressValidation_Request";

        /// <summary>
        /// Key for storing deserialized address validation response in HttpContext.Items
        /// </summary>
        public static string AddressValidationResponseItemKey => "PayPal_AddressValidation_Response";

        #endregion

        #region Card brand logos defaults

        /// <summary>
        /// Folder where payment method logos are stored
        /// </summary>
        public static string CardBrandLogosFolder => "card-logos";

        /// <summary>
        /// Built-in card logos: (file name, expected dimensions)
        /// </summary>
        public static readonly (string FileName, string Dimensions)[] CardBrandLogos =
        [
            ("visa.png"       , "1280x199"),
            ("mastercard.png" , "1280x199"),
            ("amex.png"       , "612x199"),
            ("hiper.png"      , "612x199")
        ];

        #endregion
    }
}
