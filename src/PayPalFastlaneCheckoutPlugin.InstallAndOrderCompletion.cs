/*
 * Installs, removes and upgrades the plugin, and turns PayPal authorization and capture results
 * into nopCommerce payment outcomes. Install writes a full default settings object, activates the
 * payment method and installs locale resources, then restores default friendly names after the
 * base install. Uninstall runs roughly in reverse and drops cache entries under the PayPalFastlane
 * prefix. The post-process methods set status and transaction IDs on the ProcessPaymentResult
 * passed in, and attach AVS, CVV, funding-source and payer-account texts as custom values. A
 * single helper clears the payment token and PayPal order ID from both the session and the
 * per-store customer attributes.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Constants;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IMiscPlugin, IPaymentMethod
{
    #region Installation

    /// <summary>
    /// Install plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // The defaults keep Enable false, UseSandbox true and the credentials empty. TransactMode
        // starts as AuthorizeAndCapture, which ProcessPaymentAsync handles in its non-Authorize
        // branch, so it captures.
        var settingService = EngineContext.Current.Resolve<ISettingService>();

        //settings
        var settings = new PayPalFastlaneCheckoutSettings
        {
            Enable = false,
            SerialNumber = string.Empty,
            showDebugInfo = false,

            UseBillingAddressAsPrimary = false,
            AllowToSelectTheAddress = false,
            AllowToSelectTheEmail = false,
            AllowSecondaryAddress = true,
            ShippingOptionsCacheTime = PayPalFastlaneCheckoutDefaults.DefaultShippingOptionsCacheMinutes,

            BrandColor = PayPalFastlaneCheckoutDefaults.DefaultCheckoutBrandColor,
            LogoMode = PayPalFastlaneCheckoutLogoMode.Text,
            LogoPictureId = 0,
            LogoText = string.Empty,
            FooterTopicSystemNames = "contactus,privacyinfo,conditionsofuse,shippinginfo",
            AllowEditCartInSummary = true,
            ShowNewsletterSignup = false,
            ShowExpressCheckoutButtons = true,

            PaymentMethodName = PayPalFastlaneCheckoutDefaults.DefaultPaymentMethodName,

            PaymentMethodLogo = PayPalFastlaneCheckoutDefaults.PaymentMethodLogoCards,

            EnableGoogleAutocomplete = false,
            GoogleMapApiKey = string.Empty,

            ClientId = string.Empty,
            ClientSecret = string.Empty,
            TransactMode = TransactMode.AuthorizeAndCapture,

            UseSandbox = true,
            SupportMultiCurrency = false,
            AdditionalFee = decimal.Zero,
            AdditionalFeePercentage = false,

            WebhookId = string.Empty,
            Domain = string.Empty,

            EnablePayPalButton = true,
            EnableVenmo = true,
            EnablePayLater = true,
            ShowPayLaterMessages = true,
            EnableApplePay = false,
            EnableGooglePay = false,
            ButtonColor = PayPalFastlaneCheckoutCommon.ButtonColorBlue,
            ButtonShape = PayPalFastlaneCheckoutCommon.ButtonShapeRectangle
        };
        await settingService.SaveSettingAsync(settings);

        //enable plugin
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        // The contains check stops the system name being added twice when it is already active.
        // The payment settings are saved only when the list actually changed.
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(paymentSettings);
        }

        // Locale resources and cleanup run before the base install. The friendly-name restore runs
        // last; it acts only when PluginDescriptor is set, and it fills each language whose stored
        // name is blank with the default name.
        await InstallLocaleResources.InstallAsync();
        await CleanupRemovedSettingsAndLocalesAsync();
        await base.InstallAsync();
        await RestoreDefaultFriendlyNamesAsync();
    }

    /// <summary>
    /// Uninstall plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Locale resources are removed first. Default friendly names are then blanked before the
        // base uninstall runs, so only names still equal to the default are cleared and custom
        // names stay.
        await InstallLocaleResources.UnInstallAsync(PayPalFastlaneDefaults.AgentResource);

        await ClearDefaultFriendlyNamesAsync();

        var settingService = EngineContext.Current.Resolve<ISettingService>();
        // Deleting the settings removes every stored PayPalFastlaneCheckoutSettings value,
        // credentials and webhook ID included. A later reinstall therefore starts again from the
        // defaults that InstallAsync writes.
        await settingService.DeleteSettingAsync<PayPalFastlaneCheckoutSettings>();

        //disable plugin
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(paymentSettings);
        }

        //prepared model cache
        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        // Every static cache entry whose key starts with PayPalFastlane is removed, so prepared
        // models built from the deleted settings are not served afterwards.
        await cacheManager.RemoveByPrefixAsync("PayPalFastlane");

        await base.UninstallAsync();
    }

    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // An update only prunes removed settings and locales before handing over to the base
        // update. No settings object is written here.
        await CleanupRemovedSettingsAndLocalesAsync();
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion

    #region Order Completion

    /// <summary>
    /// Additional payment result handling after order completed the Paypal
    /// </summary>
    /// <param name="processPaymentRequest"></param>
    /// <param name="paymentSource"></param>
    /// <param name="result"></param>
    /// <param name="customer"></param>
    /// <param name="store"></param>
    /// <returns></returns>
    public async Task PostProcessIsCompletedPaymentAsync(ProcessPaymentRequest processPaymentRequest, PaymentSourceResponse paymentSource, ProcessPaymentResult result, Customer customer, Store store)
    {
        // All four messages follow the same pattern: the old entry under that key is removed
        // first, and a new one is added only when the formatted text is non-blank. Rerunning this
        // method therefore neither duplicates entries nor keeps a stale message when the new
        // result formats to nothing.
        processPaymentRequest.CustomValues.Remove(PayPalFastlaneDefaults.AvsResultCustomValue);
        var cardBrand = PaymentDetailsHelper.GetCardBrand(paymentSource);
        var avsCodeMessage = PaymentDetailsHelper.FormatAvs(result.AvsResult, cardBrand);
        if (!string.IsNullOrWhiteSpace(avsCodeMessage))
        {
            processPaymentRequest.CustomValues.Add(
                new CustomValue(
                    PayPalFastlaneDefaults.AvsResultCustomValue,
                    avsCodeMessage,
                    CustomValueDisplayLocation.Payment,
                    false));
        }

        processPaymentRequest.CustomValues.Remove(PayPalFastlaneDefaults.Cvv2ResultCustomValue);
        var cvvCodeMessage = PaymentDetailsHelper.FormatCvv(result.Cvv2Result);
        if (!string.IsNullOrWhiteSpace(cvvCodeMessage))
        {
            processPaymentRequest.CustomValues.Add(
                new CustomValue(
                    PayPalFastlaneDefaults.Cvv2ResultCustomValue,
                    cvvCodeMessage,
                    CustomValueDisplayLocation.Payment,
                    false));
        }

        // The funding source the customer picked is read from a customer attribute scoped to this
        // store. It is passed to the formatter together with the PayPal payment source.
        var selectedFundingSource = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.SelectedFundingSource, store.Id);
        var paidWithMessage = PaymentDetailsHelper.FormatPaidWith(paymentSource, selectedFundingSource);
        processPaymentRequest.CustomValues.Remove(PayPalFastlaneDefaults.PaidWithCustomValue);
        if (!string.IsNullOrWhiteSpace(paidWithMessage))
        {
            processPaymentRequest.CustomValues.Add(
                new CustomValue(
                    PayPalFastlaneDefaults.PaidWithCustomValue,
                    paidWithMessage,
                    CustomValueDisplayLocation.Payment,
                    false));
        }

        var payerAccountMessage = PaymentDetailsHelper.FormatPayerAccount(paymentSource);
        processPaymentRequest.CustomValues.Remove(PayPalFastlaneDefaults.PayerAccountCustomValue);
        if (!string.IsNullOrWhiteSpace(payerAccountMessage))
        {
            processPaymentRequest.CustomValues.Add(
                new CustomValue(
                    PayPalFastlaneDefaults.PayerAccountCustomValue,
                    payerAccountMessage,
                    CustomValueDisplayLocation.Payment,
                    false));
        }
    }

    /// <summary>
    /// Post process authorization with the payment transaction result
    /// </summary>
    /// <param name="authorization"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public async Task PostProcessAuthorizationAsync(AuthorizationDetail authorization, ProcessPaymentResult result)
    {
        // The status is upper-cased before matching, so lower-case input still hits the constants,
        // and a null status falls to default. An unrecognised status adds a declined error and
        // returns before any ID is stored, so the result carries no authorization ID.
        switch (authorization.Status?.ToUpperInvariant())
        {
            case PayPalFastlaneDefaults.AuthorizationAuthorizedStatus:
                result.NewPaymentStatus = PaymentStatus.Authorized;
                break;
            // An authorization that PayPal already reports as captured leaves the payment Pending,
            // not Paid.
            case PayPalFastlaneDefaults.AuthorizationCapturedStatus:
                result.NewPaymentStatus = PaymentStatus.Pending;
                break;
            default:
                result.AddError(await _localizationService.GetResourceAsync("MelveVo.PayPal.Fastlane.PaymentDeclined") + " - [" + authorization.Status + "]. Reason:");
                return;
        }

        // Only the two recognised statuses reach this point. The ID and raw status are stored, and
        // processor signals are applied after NewPaymentStatus has been set.
        result.AuthorizationTransactionId = authorization.Id;
        result.AuthorizationTransactionResult = authorization.Status;

        ApplyProcessorSignals(result, authorization.ProcessorResponse);
    }

    /// <summary>
    /// Post process capture with the payment transaction result
    /// </summary>
    /// <param name="capture"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public async Task PostProcessCaptureAsync(CaptureDetail capture, ProcessPaymentResult result)
    {
        // The captured status maps to Paid and the refused status to Pending. Any other status
        // adds a declined error quoting the raw status and returns without storing a capture ID.
        switch (capture.Status?.ToUpperInvariant())
        {
            case PayPalFastlaneDefaults.CapturedStatus:
                result.NewPaymentStatus = PaymentStatus.Paid;
                break;
            case PayPalFastlaneDefaults.RefusedStatus:
                result.NewPaymentStatus = PaymentStatus.Pending;
                break;
            default:
                result.AddError(await _localizationService.GetResourceAsync("MelveVo.PayPal.Fastlane.CaptureDeclined") + " - [" + capture.Status + "]");
                return;
        }

        result.CaptureTransactionId = capture.Id;
        result.CaptureTransactionResult = capture.Status;

        ApplyProcessorSignals(result, capture.ProcessorResponse);
    }

    /// <summary>
    /// Removes the payment token and PayPal order ID from the session when there is one. It also
    /// deletes this customer's stored attributes under either key, for this store only, comparing
    /// keys case-insensitively. Attributes belonging to other stores, or under other keys, are left
    /// untouched.
    /// </summary>
    private async Task CleanupShippingSelectionSessionAsync(Customer customer, Store store)
    {
        var session = _httpContextAccessor.HttpContext?.Session;
        session?.Remove(PayPalFastlaneDefaults.PaymentToken);
        session?.Remove(PayPalFastlaneDefaults.PaypalOrderId);

        var attributes = await _genericAttributeService.GetAttributesForEntityAsync(customer.Id, nameof(Customer));
        foreach (var attribute in attributes)
        {
            if (attribute.StoreId != store.Id)
                continue;

            if (!attribute.Key.Equals(PayPalFastlaneDefaults.PaymentToken, StringComparison.InvariantCultureIgnoreCase) &&
                !attribute.Key.Equals(PayPalFastlaneDefaults.PaypalOrderId, StringComparison.InvariantCultureIgnoreCase))
                continue;

            await _genericAttributeService.DeleteAttributeAsync(attribute);
        }
    }

    /// <summary>
    /// Reads the DefaultLocale resource for the customer's working language, with an empty string
    /// passed as the default value. It does not derive a code from the language entity itself.
    /// </summary>
    private async Task<string> GetWorkingLanguageCodeAsync()
    {
        var workingLanguage = await _workContext.GetWorkingLanguageAsync();

        return await _localizationService.GetResourceAsync(
            "MelveVo.PayPal.Fastlane.DefaultLocale",
            workingLanguage.Id,
            false,
            string.Empty,
            false);
    }

    #endregion
}
