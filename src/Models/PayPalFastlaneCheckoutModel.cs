/*
 * Groups everything a checkout page works with into one record: primary and secondary addresses
 * with their lists of existing addresses, shipping and pickup options, payment methods and reward
 * points, warnings split into general, shipping and payment lists, discount and gift-card boxes,
 * store branding, and settings for Google autocomplete, PayPal Fastlane and PayPal buttons. The
 * constructor creates every list, dictionary, address and box, so a new instance holds empty
 * collections rather than null ones. Plain strings and the plugin settings object start as null.
 * The nested records only hold values and have no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Common;
using Nop.Web.Models.Checkout;
using Nop.Web.Framework.Mvc.ModelBinding;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;

public record PayPalFastlaneCheckoutModel : BaseNopModel
{
    /// <summary>
    /// Creating each collection here lets callers add items without checking for null first.
    /// Because this is a record, generated equality compares these lists by reference, so two
    /// instances whose lists hold equal contents are still unequal unless they share the same list
    /// objects.
    /// </summary>
    public PayPalFastlaneCheckoutModel()
    {
        ExistingPrimaryAddresses = new List<AddressModel>();
        PrimaryAddress = new AddressModel();

        ExistingSecondaryAddresses = new List<AddressModel>();
        SecondaryAddress = new AddressModel();

        PaymentMethods = new List<FastlanePaymentMethodModel>();
        ShippingMethods = new List<CheckoutShippingMethodModel.ShippingMethodModel>();
        PickupPoints = new List<CheckoutPickupPointModel>();
        // Holds Type objects, not component instances, so anything rendering these components has
        // to resolve each type itself.
        ButtonPaymentMethodViewComponents = new List<Type>();
        Warnings = new List<string>();
        WarningsShipping = new List<string>();
        WarningsPayment = new List<string>();
        DiscountBox = new DiscountBoxModel();
        GiftCardBox = new GiftCardBoxModel();
        Locales = new Dictionary<string, string>();
        FooterTopics = new List<TopicLinkModel>();
        GoogleAutocompleteCountryCodes = new Dictionary<int, string>();
        ContactEmails = new List<string>();
        AddressValidation = new List<AddressValidationResultModel>();
    }

    //Address Validation
    public bool AddressValidationActive { get; set; }

    public IList<AddressValidationResultModel> AddressValidation { get; set; }

    public IList<AddressModel> ExistingPrimaryAddresses { get; set; }

    public AddressModel PrimaryAddress { get; set; }

    public IList<AddressModel> ExistingSecondaryAddresses { get; set; }

    public AddressModel SecondaryAddress { get; set; }

    public bool AllowPickUpInStore { get; set; }

    public bool PickUpInStore { get; set; }

    public bool PickUpInStoreOnly { get; set; }

    public bool DisplayPickupPointsOnMap { get; set; }

    public string GoogleMapsApiKey { get; set; }

    /// <summary>
    /// This flag, its shipping counterpart and UseSecondaryAddress below are independent booleans;
    /// nothing in this record keeps them consistent with one another.
    /// </summary>
    [NopResourceDisplayName("MelveVo.Plugin.Misc.PayPalFastlaneCheckout.UseSecondaryAddressForBilling")]
    public bool UseSecondaryAddressForBilling { get; set; }

    [NopResourceDisplayName("MelveVo.Plugin.Misc.PayPalFastlaneCheckout.UseSecondaryAddressForShipping")]
    public bool UseSecondaryAddressForShipping { get; set; }

    public bool UseSecondaryAddress { get; set; }

    // Settings
    public PayPalFastlaneCheckoutSettings PluginSettings { get; set; }

    // Shipping

    [NopResourceDisplayName("MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Shippingoption")]
    public string Shippingoption { get; set; }

    public IList<CheckoutShippingMethodModel.ShippingMethodModel> ShippingMethods { get; set; }

    /// <summary>
    /// Declared nullable although the constructor assigns an empty list, so it is null only if
    /// later code sets it to null.
    /// </summary>
    public IList<CheckoutPickupPointModel>? PickupPoints { get; set; }

    // Payment
    [NopResourceDisplayName("MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Paymentmethod")]
    public string? Paymentmethod { get; set; }

    public bool isPaymentWorkflowRequired { get; set; }

    public IList<FastlanePaymentMethodModel> PaymentMethods { get; set; }

    public bool ShowExpressCheckout { get; set; }

    public IList<Type> ButtonPaymentMethodViewComponents { get; set; }

    public bool HideCheckoutButton { get; set; }

    public bool DisplayRewardPoints { get; set; }

    public int RewardPointsBalance { get; set; }

    public int RewardPointsToUse { get; set; }

    /// <summary>
    /// Stored as a string, unlike the integer RewardPointsToUse, so the text is carried exactly as
    /// assigned and is never checked against the point count.
    /// </summary>
    public string RewardPointsToUseAmount { get; set; }

    public bool RewardPointsEnoughToPayForOrder { get; set; }

    public bool UseRewardPoints { get; set; }

    public string MinOrderTotalWarning { get; set; }

    public bool TermsOfServiceOnOrderConfirmPage { get; set; }

    public bool TermsOfServicePopup { get; set; }

    /// <summary>
    /// Three separate warning lists let general, shipping and payment problems be filled and read
    /// apart, and each starts empty.
    /// </summary>
    public IList<string> Warnings { get; set; }

    public IList<string> WarningsShipping { get; set; }

    public IList<string> WarningsPayment { get; set; }

    public bool RequiresShipping { get; set; }

    public DiscountBoxModel DiscountBox { get; set; }

    public GiftCardBoxModel GiftCardBox { get; set; }

    public IDictionary<string, string> Locales { get; set; }

    //Vat
    [NopResourceDisplayName("MelveVo.Plugin.Misc.PayPalFastlaneCheckout.VatNumber")]
    public string VatNumber { get; set; }

    public bool DisplayVatNumber { get; set; }

    public bool IsGuest { get; set; }

    public IList<string> ContactEmails { get; set; }

    public string BrandColor { get; set; }

    public string LogoUrl { get; set; }

    public string LogoText { get; set; }

    public string StoreName { get; set; }

    public bool ShowNewsletterSignup { get; set; }

    // Contact
    [NopResourceDisplayName("MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Contact.Newsletter")]
    public bool SubscribeNewsletter { get; set; }

    public IList<TopicLinkModel> FooterTopics { get; set; }

    //Google Autocomplete
    public bool GoogleAutocompleteActive { get; set; }

    public string GoogleAutocompleteApiKey { get; set; }

    public string GoogleAutocompleteLanguage { get; set; }

    public IDictionary<int, string> GoogleAutocompleteCountryCodes { get; set; }

    //FastLane
    public bool FastlaneActive { get; set; }

    /// <summary>
    /// The Fastlane and PayPal strings are nullable and have no defaults, so they can be null even
    /// when FastlaneActive or PayPalButtonsActive is true.
    /// </summary>
    public string? FastlaneClientId { get; set; }

    public string? FastlaneClientToken { get; set; }

    public bool FastlaneUseSandbox { get; set; }

    public string? FastlanePaymentMethodSystemName { get; set; }

    public string? FastlanePaymentToken { get; set; }

    public bool SkipFastlaneAddressPrefill { get; set; }

    public string? FastlaneSdkUrl { get; set; }

    public bool PayPalButtonsActive { get; set; }

    public bool PayPalEnableApplePay { get; set; }

    public bool PayPalEnableGooglePay { get; set; }

    public string? PayPalCurrencyCode { get; set; }

    public string? PayPalButtonColor { get; set; }

    public string? PayPalButtonShape { get; set; }

    public bool ShowPayLaterMessages { get; set; }

    public string? PayPalOrderId { get; set; }

    public string? PayPalFundingSource { get; set; }

    #region Nested Classes

    public record TopicLinkModel : BaseNopModel
    {
        public string Title { get; set; }

        public string Url { get; set; }
    }

    /// <summary>
    /// Unlike GiftCardBoxModel, this box creates its own lists in the constructor and keeps several
    /// messages instead of a single one.
    /// </summary>
    public record DiscountBoxModel : BaseNopModel
    {
        public DiscountBoxModel()
        {
            AppliedDiscountsWithCodes = new List<DiscountInfoModel>();
            Messages = new List<string>();
        }

        public List<DiscountInfoModel> AppliedDiscountsWithCodes { get; set; }

        public bool Display { get; set; }

        public List<string> Messages { get; set; }

        public bool IsApplied { get; set; }

        [NopResourceDisplayName("ShoppingCart.DiscountCouponCode")]
        public string CurrentCode { get; set; }

        #region Nested classes

        /// <summary>
        /// Deriving from BaseNopEntityModel gives each applied discount an Id alongside its coupon
        /// code.
        /// </summary>
        public record DiscountInfoModel : BaseNopEntityModel
        {
            public string CouponCode { get; set; }
        }

        #endregion
    }

    /// <summary>
    /// Has no constructor, so Message and CurrentGiftCardCode stay null until they are set, and
    /// both flags start as false.
    /// </summary>
    public record GiftCardBoxModel : BaseNopModel
    {
        public bool Display { get; set; }

        public string Message { get; set; }

        [NopResourceDisplayName("ShoppingCart.GiftCardCouponCode")]
        public string CurrentGiftCardCode { get; set; }

        public bool IsApplied { get; set; }
    }

    #endregion
}
