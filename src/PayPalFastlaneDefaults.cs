namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// Plugin constant values
    /// </summary>
    public static class PayPalFastlaneDefaults
    {
        #region Const

        /// <summary>
        /// The payment token
        /// </summary>
        /// <value>
        /// The payment token.
        /// </value>
        public static string PaymentToken => "";

        /// <summary>
        /// The payment token form field
        /// </summary>
        /// <value>
        /// The payment token form field.
        /// </value>
        public static string PaymentTokenFormField => "";

        /// <summary>
        /// The paypal order identifier
        /// </summary>
        /// <value>
        /// The paypal order identifier.
        /// </value>
        public static string PaypalOrderId => "";

        /// <summary>
        /// The paypal order identifier form field
        /// </summary>
        /// <value>
        /// The paypal order identifier form field.
        /// </value>
        public static string PaypalOrderIdFormField => "";

        /// <summary>
        /// The created pay pal order identifier
        /// </summary>
        /// <value>
        /// The created pay pal order identifier.
        /// </value>
        public static string CreatedPayPalOrderId => "";

        /// <summary>
        /// The pay pal order identifier pattern
        /// </summary>
        /// <value>
        /// The pay pal order identifier pattern.
        /// </value>
        public static string PayPalOrderIdPattern => "";

        /// <summary>
        /// The funding source form field
        /// </summary>
        /// <value>
        /// The funding source form field.
        /// </value>
        public static string FundingSourceFormField => "";

        /// <summary>
        /// The selected funding source
        /// </summary>
        /// <value>
        /// The selected funding source.
        /// </value>
        public static string SelectedFundingSource => "";

        /// <summary>
        /// The contact email
        /// </summary>
        /// <value>
        /// The contact email.
        /// </value>
        public static string ContactEmail => "";

        /// <summary>
        /// The suspend address cleanup key
        /// </summary>
        /// <value>
        /// The suspend address cleanup key.
        /// </value>
        public static string SuspendAddressCleanupKey => "";

        /// <summary>
        /// The paypal order identifier custom value
        /// </summary>
        /// <value>
        /// The paypal order identifier custom value.
        /// </value>
        public static string PaypalOrderIdCustomValue => "";

        /// <summary>
        /// The AVS result custom value
        /// </summary>
        /// <value>
        /// The AVS result custom value.
        /// </value>
        public static string AvsResultCustomValue => "";

        /// <summary>
        /// The CVV2 result custom value
        /// </summary>
        /// <value>
        /// The CVV2 result custom value.
        /// </value>
        public static string Cvv2ResultCustomValue => "";

        /// <summary>
        /// The paid with custom value
        /// </summary>
        /// <value>
        /// The paid with custom value.
        /// </value>
        public static string PaidWithCustomValue => "";

        /// <summary>
        /// The payer account custom value
        /// </summary>
        /// <value>
        /// The payer account custom value.
        /// </value>
        public static string PayerAccountCustomValue => "";

        /// <summary>
        /// The funding pay pal
        /// </summary>
        /// <value>
        /// The funding pay pal.
        /// </value>
        public static string FundingPayPal => "";
        /// <summary>
        /// The funding venmo
        /// </summary>
        /// <value>
        /// The funding venmo.
        /// </value>
        public static string FundingVenmo => "";
        /// <summary>
        /// The funding pay later
        /// </summary>
        /// <value>
        /// The funding pay later.
        /// </value>
        public static string FundingPayLater => "";
        /// <summary>
        /// The funding apple pay
        /// </summary>
        /// <value>
        /// The funding apple pay.
        /// </value>
        public static string FundingApplePay => "";
        /// <summary>
        /// The funding google pay
        /// </summary>
        /// <value>
        /// The funding google pay.
        /// </value>
        public static string FundingGooglePay => "";

        /// <summary>
        /// The funding sources
        /// </summary>
        /// <value>
        /// The funding sources.
        /// </value>
        public static string[] FundingSources => [FundingPayPal, FundingVenmo, FundingPayLater, FundingApplePay, FundingGooglePay];

        /// <summary>
        /// The fastlane email
        /// </summary>
        /// <value>
        /// The fastlane email.
        /// </value>
        public static string FastlaneEmail => "";

        /// <summary>
        /// The request timeout
        /// </summary>
        /// <value>
        /// The request timeout in seconds.
        /// </value>
        public static int RequestTimeout => 10;

        /// <summary>
        /// The payment request timeout
        /// </summary>
        /// <value>
        /// The payment request timeout in seconds.
        /// </value>
        public static int PaymentRequestTimeout => 60;

        /// <summary>
        /// The partner header
        /// </summary>
        /// <value>
        /// The partner header.
        /// </value>
        public static (string name, string value) PartnerHeader => ("", "");

        /// <summary>
        /// The HTTP client name
        /// </summary>
        /// <value>
        /// The HTTP client name.
        /// </value>
        public static string HttpClientName => "";


        /// <summary>
        /// The express checkout excluded system names
        /// </summary>
        /// <value>
        /// The express checkout excluded system names.
        /// </value>
        public static string[] ExpressCheckoutExcludedSystemNames =>
        [
            ""
        ];

        /// <summary>
        /// The currencies without decimals
        /// </summary>
        /// <value>
        /// The currencies without decimals.
        /// </value>
        public static string[] CurrenciesWithoutDecimals => ["HUF", "JPY", "TWD"];

        #region Reconciliation adjustment

        /// <summary>
        /// Gets the name of the adjustment item.
        /// </summary>
        /// <value>
        /// The name of the adjustment item.
        /// </value>
        public static string AdjustmentItemName => "";

        /// <summary>
        /// Gets the adjustment item description.
        /// </summary>
        /// <value>
        /// The adjustment item description.
        /// </value>
        public static string AdjustmentItemDescription => "";

        /// <summary>
        /// The maximum length of an item field
        /// </summary>
        /// <value>
        /// The item field maximum length.
        /// </value>
        public static int ItemFieldMaxLength => 127;

        #endregion

        #endregion
    }
}
