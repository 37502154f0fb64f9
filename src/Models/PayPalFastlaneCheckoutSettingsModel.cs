/*
 * Carries the admin configuration form between controller and view: each setting value, a matching
 * `_OverrideForStore` flag for most of them, and the option lists the drop-downs draw from.
 * `ActiveStoreScopeConfiguration` records which store scope the form was loaded for, so the
 * override flags only mean something relative to it. The constructor makes sure every option list
 * is non-null. The button color and shape lists come prefilled; the other five start empty and
 * must be filled before a view renders them. Labels come from `NopResourceDisplayName` resource
 * keys, and a few fields carry editor hints that change how they render.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models
{
    /// <summary>
    /// As a record, two instances compare equal when their property values match, but the `IList`
    /// properties compare by reference. So two models holding equal but separate option lists are
    /// still unequal.
    /// </summary>
    public record PayPalFastlaneCheckoutSettingsModel : BaseNopModel, ISettingsModel
    {
        /// <summary>
        /// Every option list is created here, so code that reads a freshly constructed model never
        /// meets a null list. A caller can still replace any list through its public setter,
        /// including with null.
        /// </summary>
        public PayPalFastlaneCheckoutSettingsModel()
        {
            // These five lists start empty on purpose. Their choices depend on data outside this
            // model, so something else must add items before the matching drop-downs show any
            // choices.
            PrimaryAddressValues = new List<SelectListItem>();
            DefaultCountries = new List<SelectListItem>();
            LogoModeValues = new List<SelectListItem>();
            PaymentMethodLogoValues = new List<SelectListItem>();
            TransactModeValues = new List<SelectListItem>();
            // Each item's `Text` holds a locale resource key rather than readable text. A view
            // that renders these lists directly would show the raw keys unless they are translated
            // first. The `Value` strings are the shared button color constants, and the chosen one
            // binds back into `ButtonColor`.
            ButtonColorValues = new List<SelectListItem>
            {
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonColor.Gold", Value = PayPalFastlaneCheckoutCommon.ButtonColorGold },
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonColor.Blue", Value = PayPalFastlaneCheckoutCommon.ButtonColorBlue },
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonColor.Silver", Value = PayPalFastlaneCheckoutCommon.ButtonColorSilver },
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonColor.White", Value = PayPalFastlaneCheckoutCommon.ButtonColorWhite },
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonColor.Black", Value = PayPalFastlaneCheckoutCommon.ButtonColorBlack }
            };
            // Like the color list, `Text` holds resource keys, and `Value` takes one of two shape
            // constants. The chosen value binds back into `ButtonShape`.
            ButtonShapeValues = new List<SelectListItem>
            {
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonShape.Pill", Value = PayPalFastlaneCheckoutCommon.ButtonShapePill },
                new SelectListItem { Text = "Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Configure.ButtonShape.Rectangle", Value = PayPalFastlaneCheckoutCommon.ButtonShapeRectangle }
            };
        }

        /// <summary>
        /// Identifies the store scope the form is showing. Each `_OverrideForStore` flag below is
        /// read against this scope, so changing it without reloading the values leaves flags and
        /// values describing different scopes.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// `Enable` has no `_OverrideForStore` companion in this model. It therefore cannot be
        /// flagged as a store-specific override through this form. The same holds for
        /// `SkipShoppingCartPage`, `showDebugInfo`, `StoreUrl` and `SerialNumber`.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.Enable")]
        public bool Enable { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.AllowToSelectTheAddress")]
        public bool AllowToSelectTheAddress { get; set; }
        /// <summary>
        /// Pattern used throughout: a bool named after a setting plus `_OverrideForStore` marks
        /// whether that setting's value applies to the current store scope rather than the shared
        /// default.
        /// </summary>
        public bool AllowToSelectTheAddress_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.AllowToSelectTheEmail")]
        public bool AllowToSelectTheEmail { get; set; }
        public bool AllowToSelectTheEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.AllowSecondaryAddress")]
        public bool AllowSecondaryAddress { get; set; }
        public bool AllowSecondaryAddress_OverrideForStore { get; set; }

        /// <summary>
        /// The selected `Value` string from `PrimaryAddressValues` binds straight into this string
        /// property, so the two must use the same value strings.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.PrimaryAddress")]
        public string PrimaryAddress { get; set; }
        public IList<SelectListItem> PrimaryAddressValues { get; set; }
        public bool PrimaryAddress_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.DefaultCountry")]
        public int DefaultCountryId { get; set; }
        public bool DefaultCountry_OverrideForStore { get; set; }
        public IList<SelectListItem> DefaultCountries { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ShippingOptionsCacheTime")]
        public int ShippingOptionsCacheTime { get; set; }
        public bool ShippingOptionsCacheTime_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.SkipShoppingCartPage")]
        public bool SkipShoppingCartPage { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.BrandColor")]
        public string BrandColor { get; set; }
        public bool BrandColor_OverrideForStore { get; set; }

        /// <summary>
        /// `LogoMode` binds from `LogoModeValues` but is stored as an int, so that list's `Value`
        /// strings must be numeric.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.LogoMode")]
        public int LogoMode { get; set; }
        public bool LogoMode_OverrideForStore { get; set; }
        public IList<SelectListItem> LogoModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.LogoPicture")]
        [UIHint("Picture")]
        public int LogoPictureId { get; set; }
        public bool LogoPictureId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.LogoText")]
        public string LogoText { get; set; }
        public bool LogoText_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.FooterTopicSystemNames")]
        public string FooterTopicSystemNames { get; set; }
        public bool FooterTopicSystemNames_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.AllowEditCartInSummary")]
        public bool AllowEditCartInSummary { get; set; }
        public bool AllowEditCartInSummary_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ShowNewsletterSignup")]
        public bool ShowNewsletterSignup { get; set; }
        public bool ShowNewsletterSignup_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ShowExpressCheckoutButtons")]
        public bool ShowExpressCheckoutButtons { get; set; }
        public bool ShowExpressCheckoutButtons_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.PaymentMethodName")]
        public string PaymentMethodName { get; set; }
        public bool PaymentMethodName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.PaymentMethodLogo")]
        public string PaymentMethodLogo { get; set; }
        public bool PaymentMethodLogo_OverrideForStore { get; set; }
        public IList<SelectListItem> PaymentMethodLogoValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.EnableGoogleAutocomplete")]
        public bool EnableGoogleAutocomplete { get; set; }
        public bool EnableGoogleAutocomplete_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.GoogleMapApiKey")]
        public string GoogleMapApiKey { get; set; }
        public bool GoogleMapApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ClientSecret")]
        [DataType(DataType.Password)]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.WebhookId")]
        public string WebhookId { get; set; }
        public bool WebhookId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.Domain")]
        public string Domain { get; set; }
        public bool Domain_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.EnablePayPalButton")]
        public bool EnablePayPalButton { get; set; }
        public bool EnablePayPalButton_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.EnableVenmo")]
        public bool EnableVenmo { get; set; }
        public bool EnableVenmo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.EnablePayLater")]
        public bool EnablePayLater { get; set; }
        public bool EnablePayLater_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ShowPayLaterMessages")]
        public bool ShowPayLaterMessages { get; set; }
        public bool ShowPayLaterMessages_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.EnableApplePay")]
        public bool EnableApplePay { get; set; }
        public bool EnableApplePay_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.EnableGooglePay")]
        public bool EnableGooglePay { get; set; }
        public bool EnableGooglePay_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ButtonColor")]
        public string ButtonColor { get; set; }
        public bool ButtonColor_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonColorValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.ButtonShape")]
        public string ButtonShape { get; set; }
        public bool ButtonShape_OverrideForStore { get; set; }
        public IList<SelectListItem> ButtonShapeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneCheckoutSettings.SerialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// These two labels use the core shopping cart resource keys instead of the plugin's own
        /// key prefix, so their text follows the platform's shared translations.
        /// </summary>
        [NopResourceDisplayName("Admin.Configuration.Settings.ShoppingCart.ShowDiscountBox")]
        public bool ShowDiscountBox { get; set; }
        public bool ShowDiscountBox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.Configuration.Settings.ShoppingCart.ShowGiftCardBox")]
        public bool ShowGiftCardBox { get; set; }
        public bool ShowGiftCardBox_OverrideForStore { get; set; }

        /// <summary>
        /// `LicenseStatus` and `TrialPeriodEnd` have no display attribute or override flag.
        /// `TrialPeriodEnd` is kept as a string, so whoever fills it also decides its format.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }
    }
}
