/*
 * Pushes a fixed table of English locale texts into nopCommerce's localization service, and
 * removes it again. Each key is one of five prefix constants joined to a suffix. Install and
 * update write the whole table with add-or-update. Uninstall deletes exactly the keys now in the
 * table, then optionally everything under a prefix the caller gives. The service is resolved from
 * the engine container rather than injected, so the static methods need no instance but do need a
 * running engine.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger
{
    // The plug-in's own locale resources (English). Every key the plug-in's code and views read lives here, once.
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Prefix for settings-page field labels, e.g. S + "Enable" gives
        /// "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.Enable".
        /// </summary>
        private const string S = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.";
        /// <summary>
        /// Prefix for the button colour and shape option texts, e.g.
        /// "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonColor.Gold".
        /// </summary>
        private const string C = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.";
        /// <summary>
        /// Its leading segments differ from the other prefixes, and keys must match what readers
        /// request character for character. Renaming any constant renames every key built from it.
        /// Texts already stored under the old names then stay in the database, because uninstall
        /// deletes only the current names unless its prefix covers the old ones.
        /// </summary>
        private const string I = "Plugins.FNSM.PayPalFastlaneCheckout.Configuration.Instructions.";
        /// <summary>
        /// Prefix for checkout, address, funding and payment messages shown to shoppers.
        /// </summary>
        private const string P = "Plugins.MelveVo.PayPalFastlaneCheckout.";
        /// <summary>
        /// Unlike the others, this prefix has no "Admin." or "Plugins." segment and starts straight
        /// with the namespace.
        /// </summary>
        private const string M = "MelveVo.Plugin.Misc.PayPalFastlaneCheckout.";

        /// <summary>
        /// Indexer assignments in the initializer mean a repeated key silently keeps the last value
        /// instead of throwing as Add would. Lookups use the default ordinal, case-sensitive
        /// comparer, so "showDebugInfo" and "ShowDebugInfo" would be two entries. Values are stored
        /// verbatim: a "{0}" placeholder stays in the text for the reader to fill, and a value such
        /// as "en_US" is stored like any display text.
        /// </summary>
        private static readonly Dictionary<string, string> Resources = new()
        {
            // Settings page fields
            [S + "Enable"] = "Enable Fastlane checkout",
            [S + "AllowToSelectTheAddress"] = "Allow to change the Fastlane address",
            [S + "AllowToSelectTheEmail"] = "Allow to change the Fastlane email",
            [S + "AllowSecondaryAddress"] = "Allow a secondary address",
            [S + "PrimaryAddress"] = "Primary address",
            [S + "DefaultCountry"] = "Default country",
            [S + "ShippingOptionsCacheTime"] = "Shipping options cache time (minutes)",
            [S + "SkipShoppingCartPage"] = "Skip the shopping cart page",
            [S + "BrandColor"] = "Brand colour",
            [S + "LogoMode"] = "Logo mode",
            [S + "LogoPicture"] = "Logo picture",
            [S + "LogoText"] = "Logo text",
            [S + "FooterTopicSystemNames"] = "Footer topics (system names, comma separated)",
            [S + "AllowEditCartInSummary"] = "Allow to edit the cart in the summary",
            [S + "ShowNewsletterSignup"] = "Show newsletter sign-up",
            [S + "ShowExpressCheckoutButtons"] = "Show express checkout buttons",
            [S + "PaymentMethodName"] = "Payment method name",
            [S + "PaymentMethodLogo"] = "Payment method logo",
            [S + "EnableGoogleAutocomplete"] = "Enable Google address autocomplete",
            [S + "GoogleMapApiKey"] = "Google Maps API key",
            [S + "ClientId"] = "PayPal client ID",
            [S + "ClientSecret"] = "PayPal client secret",
            [S + "TransactMode"] = "Transaction mode",
            [S + "UseSandbox"] = "Use sandbox",
            [S + "SupportMultiCurrency"] = "Support multiple currencies",
            [S + "AdditionalFee"] = "Additional fee",
            [S + "AdditionalFeePercentage"] = "Additional fee as a percentage",
            [S + "WebhookId"] = "Webhook ID",
            [S + "Domain"] = "Domain",
            [S + "EnablePayPalButton"] = "Enable the PayPal button",
            [S + "EnableVenmo"] = "Enable Venmo",
            [S + "EnablePayLater"] = "Enable Pay Later",
            [S + "ShowPayLaterMessages"] = "Show Pay Later messages",
            [S + "EnableApplePay"] = "Enable Apple Pay",
            [S + "EnableGooglePay"] = "Enable Google Pay",
            [S + "ButtonColor"] = "Button colour",
            [S + "ButtonShape"] = "Button shape",
            [S + "showDebugInfo"] = "Write the debug log",
            [S + "StoreUrl"] = "Store URL",
            [S + "SerialNumber"] = "Serial number",
            [C + "ButtonColor.Gold"] = "Gold",
            [C + "ButtonColor.Blue"] = "Blue",
            [C + "ButtonColor.Silver"] = "Silver",
            [C + "ButtonColor.White"] = "White",
            [C + "ButtonColor.Black"] = "Black",
            [C + "ButtonShape.Pill"] = "Pill",
            [C + "ButtonShape.Rectangle"] = "Rectangle",
            [I + "DefaultCountry.Selected"] = "Select a country",
            [I + "LogoMode0"] = "Picture",
            [I + "LogoMode1"] = "Text",
            [I + "LogoMode2"] = "No logo",
            [I + "PaymentMethodLogoOption.cards"] = "Card logos",
            [I + "PaymentMethodLogoOption.plugin"] = "Plug-in logo",
            [I + "PaymentMethodLogoOption.none"] = "No logo",
            [I + "TransactionMode1"] = "Authorize only",
            [I + "TransactionMode2"] = "Authorize and capture",
            ["Plugins.FNSM.PayPalFastlaneCheckout.Message.Warning.Label"] = "the payment plug-in list",
            ["Plugins.FNSM.PayPalFastlaneCheckout.Message.WarningNoPlugin"] = "The payment method is not installed or not active. Activate it in {0}.",
            // Checkout and payment
            [P + "PaymentMethodDescription"] = "Pay by card or PayPal with Fastlane",
            [P + "PaymentTokenMissing"] = "The payment details are missing. Please enter them again.",
            [P + "ProcessPaymentFromScratch"] = "The PayPal order does not belong to this checkout. Please start the payment again.",
            [P + "Refund.CaptureMissing"] = "The order has no captured payment to refund.",
            [P + "PaymentError"] = "Unable to process the payment. Please try again or choose another payment method.",
            [P + "CheckoutOrderFailed"] = "The order amount has changed. Please review your order and pay again.",
            // One-page checkout (PayPalFastlaneCheckoutController)
            [P + "Checkout.EmptyCart"] = "Your shopping cart is empty.",
            [P + "Checkout.EmailInvalid"] = "Please enter a valid email address.",
            [P + "Checkout.ShippingMethodRequired"] = "Please choose one of the shipping methods offered for your address.",
            [P + "Checkout.PaymentMethodRequired"] = "Please choose one of the payment methods offered.",
            [P + "Checkout.FundingSourceNotEnabled"] = "This PayPal payment option is not available.",
            [P + "Address.NotFound"] = "The address was not found.",
            [P + "Address.NotAllowed"] = "This address cannot be changed here.",
            [P + "Address.FirstNameRequired"] = "First name is required.",
            [P + "Address.LastNameRequired"] = "Last name is required.",
            [P + "Address.EmailRequired"] = "Email is required.",
            [P + "Address.Address1Required"] = "Street address is required.",
            [P + "Address.CityRequired"] = "City is required.",
            [P + "Address.ZipPostalCodeRequired"] = "Zip / postal code is required.",
            [P + "Address.InvalidEmail"] = "The email address is not valid.",
            [P + "Address.InvalidCountry"] = "Please choose a country.",
            [P + "Address.InvalidState"] = "Please choose a state / province of the country.",
            [P + "Funding.paypal"] = "PayPal",
            [P + "Funding.venmo"] = "Venmo",
            [P + "Funding.paylater"] = "Pay Later",
            [P + "Funding.applepay"] = "Apple Pay",
            [P + "Funding.googlepay"] = "Google Pay",
            ["Plugins.Misc.PayPalFastlaneCheckout.PaymentTokenMissing"] = "The payment token is missing.",
            ["MelveVo.PayPal.Fastlane.PaymentDeclined"] = "The payment was declined",
            ["MelveVo.PayPal.Fastlane.CaptureDeclined"] = "The capture was declined",
            ["MelveVo.PayPal.Fastlane.DefaultLocale"] = "en_US",
            [M + "UseSecondaryAddressForBilling"] = "Use a different billing address",
            [M + "UseSecondaryAddressForShipping"] = "Use a different shipping address",
            [M + "Shippingoption"] = "Shipping method",
            [M + "Paymentmethod"] = "Payment method",
            [M + "VatNumber"] = "VAT number",
            [M + "Contact.Newsletter"] = "Subscribe to the newsletter",
        };

        /// <summary>
        /// Resolves the service afresh on every read, with no caching. It needs EngineContext to be
        /// initialised before any method here runs.
        /// </summary>
        private static ILocalizationService Localization => EngineContext.Current.Resolve<ILocalizationService>();

        /// <summary>
        /// Add-or-update inserts keys that are missing and overwrites the text of keys that exist,
        /// so a repeated install is harmless.
        /// </summary>
        public static Task InstallAsync() => Localization.AddOrUpdateLocaleResourceAsync(Resources);

        /// <summary>
        /// Does exactly what install does. Rerunning it re-applies every text in the table,
        /// including over any text an administrator edited for these same keys.
        /// </summary>
        public static Task UpdateAsync() => Localization.AddOrUpdateLocaleResourceAsync(Resources);

        /// <summary>
        /// Deletes in two passes: first the exact names in the table, then, when a prefix is given,
        /// every resource whose name starts with it. For example, passing P's value would also
        /// remove any "Plugins.MelveVo.PayPalFastlaneCheckout." key that the table no longer lists.
        /// </summary>
        public static async Task UnInstallAsync(string prefix)
        {
            // Resolves once and keeps the instance in a local, so both deletes go through the same
            // service.
            var localization = Localization;
            // The key collection is copied into a list for the call. Only names present in the
            // table right now are removed.
            await localization.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
            // A null or empty prefix skips the second pass, so only the table's own keys go.
            if (!string.IsNullOrEmpty(prefix))
                await localization.DeleteLocaleResourcesAsync(prefix);
        }
    }
}
