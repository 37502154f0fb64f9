using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// Plugin settings
    /// </summary>
    public class PayPalFastlaneCheckoutSettings : ISettings
    {
        #region Enable/Disable

        /// <summary>
        /// Whether to enable the plugin
        /// </summary>
        public bool Enable { get; set; }

        #endregion
        #region Fastlane extensions

        /// <summary>
        /// Whether to let shoppers replace PayPal's selected Fastlane address
        /// </summary>
        /// <value>
        ///   <c>true</c> if [allow to select the address]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowToSelectTheAddress { get; set; }

        /// <summary>
        /// Whether to let shoppers replace PayPal's selected Fastlane email address
        /// </summary>
        /// <value>
        ///   <c>true</c> if [allow to select the email]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowToSelectTheEmail { get; set; }

        /// <summary>
        /// Allow the shopper to add a secondary shipping address without removing the billing address
        /// </summary>
        /// <value>
        /// <c>true</c> if the secondary shipping address is allowed; otherwise, <c>false</c>.
        /// </value>
        public bool AllowSecondaryAddress { get; set; }

        /// <summary>
        /// Whether to use the billing address as the shipping address and hide the shipping form
        /// </summary>
        /// <value>
        /// <c>true</c> if billing is the primary address; otherwise, <c>false</c>.
        /// </value>
        public bool UseBillingAddressAsPrimary { get; set; }

        /// <summary>
        /// Country to preselect on the billing and shipping forms
        /// </summary>
        /// <value>
        /// The default country identifier.
        /// </value>
        public int DefaultCountryId { get; set; }

        /// <summary>
        /// Cache time in minutes for address validation and shipping option results (0 disables caching)
        /// </summary>
        /// <value>
        /// The shipping options cache time.
        /// </value>
        public int ShippingOptionsCacheTime { get; set; }

        /// <summary>
        /// Skip the shopping cart page when using Fastlane checkout
        /// </summary>
        /// <value>
        /// <c>true</c> if the shopping cart should be skipped; otherwise, <c>false</c>.
        /// </value>
        public bool SkipShoppingCartPage { get; set; }

        /// <summary>
        /// Brand color for the checkout UI
        /// </summary>
        /// <value>
        /// The brand color.
        /// </value>
        public string BrandColor { get; set; }

        /// <summary>
        /// Logo display mode: 0 = picture, 1 = text
        /// </summary>
        /// <value>
        /// The logo mode.
        /// </value>
        public int LogoMode { get; set; }

        /// <summary>
        /// Picture id for the logo (nopCommerce media library)
        /// </summary>
        /// <value>
        /// The logo picture identifier.
        /// </value>
        public int LogoPictureId { get; set; }

        /// <summary>
        /// Text logo (company name) used when LogoMode is text
        /// </summary>
        /// <value>
        /// The logo text.
        /// </value>
        public string LogoText { get; set; }

        /// <summary>
        /// Comma-separated topic system names displayed in the checkout footer
        /// </summary>
        /// <value>
        /// The footer topic system names.
        /// </value>
        public string FooterTopicSystemNames { get; set; }

        /// <summary>
        /// Allow editing the shopping cart from the order summary sidebar
        /// </summary>
        /// <value>
        /// <c>true</c> if cart editing is allowed; otherwise, <c>false</c>.
        /// </value>
        public bool AllowEditCartInSummary { get; set; }

        /// <summary>
        /// Show the newsletter signup checkbox during checkout
        /// </summary>
        /// <value>
        /// <c>true</c> if newsletter signup is shown; otherwise, <c>false</c>.
        /// </value>
        public bool ShowNewsletterSignup { get; set; }

        /// <summary>
        /// Show the express PayPal checkout button ahead of the shipping options
        /// </summary>
        /// <value>
        /// <c>true</c> if express checkout buttons shown; otherwise, <c>false</c>.
        /// </value>
        public bool ShowExpressCheckoutButtons { get; set; }

        /// <summary>
        /// The payment method shown on the order confirmation page
        /// </summary>
        /// <value>
        /// The name of the payment method.
        /// </value>
        public string PaymentMethodName { get; set; }

        /// <summary>
        /// The payment method icon shown on the order confirmation page
        /// </summary>
        /// <value>
        /// The payment method logo.
        /// </value>
        public string PaymentMethodLogo { get; set; }

        /// <summary>
        /// Enable Google Places autocomplete on the shipping address form
        /// </summary>
        /// <value>
        /// <c>true</c> if Google autocomplete is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool EnableGoogleAutocomplete { get; set; }

        /// <summary>
        /// Google Map API key used for address autocomplete
        /// </summary>
        /// <value>
        /// The google map API key.
        /// </value>
        public string GoogleMapApiKey { get; set; }
        #endregion

        #region Эквайринг
        
        /// <summary>
        /// The client identifier
        /// </summary>
        /// <value>
        /// The client identifier.
        /// </value>
        public string ClientId { get; set; }

        /// <summary>
        /// The client secret
        /// </summary>
        /// <value>
        /// The client secret.
        /// </value>
        public string ClientSecret { get; set; }
        
        /// <summary>
        /// Gets or sets the transact mode.
        /// </summary>
        /// <value>
        /// The transact mode.
        /// </value>
        public TransactMode TransactMode { get; set; }

        /// <summary>
        /// Whether to use the sandbox environment (for testing)
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use sandbox]; otherwise, <c>false</c>.
        /// </value>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Whether to enable multi-currency payments.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [support multi currency]; otherwise, <c>false</c>.
        /// </value>
        public bool SupportMultiCurrency { get; set; }
        
        /// <summary>
        /// Gets or sets the additional fee.
        /// </summary>
        /// <value>The additional fee.</value>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [additional fee strategy mode percentage].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [additional fee percentage]; otherwise, <c>false</c>.
        /// </value>
        public bool AdditionalFeePercentage { get; set; }
        
        /// <summary>
        /// The webhook identifier
        /// </summary>
        /// <value>
        /// The webhook identifier.
        /// </value>
        public string WebhookId { get; set; }
        
        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        /// <value>The domain.</value>
        public string Domain { get; set; }

        #endregion

        #region PayPal PayLater

        /// <summary>
        /// Show the PayPal checkout button
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable pay pal button]; otherwise, <c>false</c>.
        /// </value>
        public bool EnablePayPalButton { get; set; }

        /// <summary>
        /// Show the Venmo button
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable venmo]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableVenmo { get; set; }
        
        /// <summary>
        /// Show the PayPal Pay Later button
        /// </summary>
        /// <value>
        /// <c>true</c> if enable pay later button; otherwise, <c>false</c>.
        /// </value>
        public bool EnablePayLater { get; set; }

        /// <summary>
        /// Show the Apple Pay button
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable apple pay]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableApplePay { get; set; }

        /// <summary>
        /// Show the Google Pay button
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable google pay]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableGooglePay { get; set; }

        /// <summary>
        /// Show PayPal's pay-over-time eligibility messaging around the button
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show pay later messages]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowPayLaterMessages { get; set; }

        /// <summary>
        /// PayPal button color (gold, blue, silver, white, black)
        /// </summary>
        /// <value>
        /// The color of the button.
        /// </value>
        public string ButtonColor { get; set; }

        /// <summary>
        /// PayPal button shape (pill, rect)
        /// </summary>
        /// <value>
        /// The button shape.
        /// </value>
        public string ButtonShape { get; set; }

        /// <summary>
        /// Whether [show debug information].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show debug information]; otherwise, <c>false</c>.
        /// </value>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// The serial number
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        public string SerialNumber { get; set; }


        #endregion

    }
}
