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
        public static string PaymentToken => "PayPalFastlane.PaymentToken";

        /// <summary>
        /// The payment token form field
        /// </summary>
        /// <value>
        /// The payment token form field.
        /// </value>
        public static string PaymentTokenFormField => "paypalfastlane_payment_token";

        /// <summary>
        /// The paypal order identifier
        /// </summary>
        /// <value>
        /// The paypal order identifier.
        /// </value>
        public static string PaypalOrderId => "PayPalFastlane.PayPalOrderId";

        /// <summary>
        /// The paypal order identifier form field
        /// </summary>
        /// <value>
        /// The paypal order identifier form field.
        /// </value>
        public static string PaypalOrderIdFormField => "paypalfastlane_paypal_order_id";

        /// <summary>
        /// The created pay pal order identifier
        /// </summary>
        /// <value>
        /// The created pay pal order identifier.
        /// </value>
        public static string CreatedPayPalOrderId => "PayPalFastlane.CreatedPayPalOrderId";

        /// <summary>
        /// The pay pal order identifier pattern
        /// </summary>
        /// <value>
        /// The pay pal order identifier pattern.
        /// </value>
        public static string PayPalOrderIdPattern => "^[A-Z0-9]{17}$";

        /// <summary>
        /// The funding source form field
        /// </summary>
        /// <value>
        /// The funding source form field.
        /// </value>
        public static string FundingSourceFormField => "paypalfastlane_funding_source";

        /// <summary>
        /// The selected funding source
        /// </summary>
        /// <value>
        /// The selected funding source.
        /// </value>
        public static string SelectedFundingSource => "PayPalFastlane.SelectedFundingSource";

        /// <summary>
        /// The contact email
        /// </summary>
        /// <value>
        /// The contact email.
        /// </value>
        public static string ContactEmail => "PayPalFastlane.ContactEmail";

        /// <summary>
        /// The suspend address cleanup key
        /// </summary>
        /// <value>
        /// The suspend address cleanup key.
        /// </value>
        public static string SuspendAddressCleanupKey => "PayPalFastlane.SuspendAddressCleanup";

        /// <summary>
        /// The paypal order identifier custom value
        /// </summary>
        /// <value>
        /// The paypal order identifier custom value.
        /// </value>
        public static string PaypalOrderIdCustomValue => "PayPal order ID";

        /// <summary>
        /// The AVS result custom value
        /// </summary>
        /// <value>
        /// The AVS result custom value.
        /// </value>
        public static string AvsResultCustomValue => "AVS result";

        /// <summary>
        /// The CVV2 result custom value
        /// </summary>
        /// <value>
        /// The CVV2 result custom value.
        /// </value>
        public static string Cvv2ResultCustomValue => "CVV2 result";

        /// <summary>
        /// The paid with custom value
        /// </summary>
        /// <value>
        /// The paid with custom value.
        /// </value>
        public static string PaidWithCustomValue => "Paid with";

        /// <summary>
        /// The payer account custom value
        /// </summary>
        /// <value>
        /// The payer account custom value.
        /// </value>
        public static string PayerAccountCustomValue => "Payer account";

        /// <summary>
        /// The funding pay pal
        /// </summary>
        /// <value>
        /// The funding pay pal.
        /// </value>
        public const string FundingPayPal = "paypal";
        /// <summary>
        /// The funding venmo
        /// </summary>
        /// <value>
        /// The funding venmo.
        /// </value>
        public const string FundingVenmo = "venmo";
        /// <summary>
        /// The funding pay later
        /// </summary>
        /// <value>
        /// The funding pay later.
        /// </value>
        public const string FundingPayLater = "paylater";
        /// <summary>
        /// The funding apple pay
        /// </summary>
        /// <value>
        /// The funding apple pay.
        /// </value>
        public const string FundingApplePay = "applepay";
        /// <summary>
        /// The funding google pay
        /// </summary>
        /// <value>
        /// The funding google pay.
        /// </value>
        public const string FundingGooglePay = "googlepay";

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

        public const string FundingCard = "card";

        public const string FundingCredit = "credit";

        public static string AmountFormatInteger => "0";

        public static string AmountFormatTwoDecimals => "0.00";

        public const string AuthorizationAuthorizedStatus = "CREATED";

        public const string AuthorizationCapturedStatus = "CAPTURED";

        public const string CapturedStatus = "COMPLETED";

        public const string RefusedStatus = "PENDING";

        public static string PayPalUserActionPayNow => "PAY_NOW";

        public static string PayPalPaymentMethodPreferenceUnrestricted => "UNRESTRICTED";

        public static string WebhookEventName => "*";

        public static string IsProcessedPaypalCustomer => "PayPalFastlane.IsProcessedCustomer";

        public static string PAYMENT_INFO_PATH => "PaymentInfo";

        /// <summary>
        /// Prefix of the plugin's locale resources
        /// </summary>
        public static string AgentResource => "Plugins.MelveVo.PayPalFastlaneCheckout.";

        #region Reconciliation adjustment

        /// <summary>
        /// Gets the name of the adjustment item.
        /// </summary>
        /// <value>
        /// The name of the adjustment item.
        /// </value>
        public static string AdjustmentItemName => "Rounding adjustment";

        /// <summary>
        /// Gets the adjustment item description.
        /// </summary>
        /// <value>
        /// The adjustment item description.
        /// </value>
        public static string AdjustmentItemDescription => "Adjustment for the difference between the items and the order total";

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
