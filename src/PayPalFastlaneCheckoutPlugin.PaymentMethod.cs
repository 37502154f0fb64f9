/*
 * Implements the nopCommerce payment-method contract: refund, void, recurring stubs, form
 * validation, storing the submitted PayPal reference, capability flags and the configuration link.
 * Refund and void load the settings of the order's store and apply them to the API client before
 * calling PayPal. At checkout, ValidatePaymentFormAsync and GetPaymentInfoAsync read the same form
 * fields. A PayPal order ID counts only when it matches the one recorded for the customer and
 * store; otherwise the payment token is used. The reference that is used is saved in session and
 * attributes, and the other one is cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Components;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

public partial class PayPalFastlaneCheckoutPlugin :
    BasePlugin, IMiscPlugin, IPaymentMethod
{
    #region Methods

    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        // Settings come from the order's store, not the current one, so a refund uses the
        // credentials of the store that took the order.
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(refundPaymentRequest.Order.StoreId);

        var result = new RefundPaymentResult();

        // A refund needs a capture ID. An order without one stops here with a localized error and
        // no PayPal call.
        if (string.IsNullOrWhiteSpace(refundPaymentRequest.Order.CaptureTransactionId))
        {
            result.AddError(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalFastlaneCheckout.Refund.CaptureMissing"));
            return result;
        }

        try
        {
            if (showDebugInfo)
            {
                await LogDebug($"--> PayPalHttpClient.Refund for {refundPaymentRequest.Order.CaptureTransactionId}. Amount: {refundPaymentRequest.AmountToRefund}");
            }

            // The requested amount is converted using the order and the multi-currency setting. If
            // the conversion returns no currency, USD is sent.
            var (calculatedAmount, calculatedCurrency) = await _paypalService.ConvertOrderAmountAsync(refundPaymentRequest.AmountToRefund, paypalPaymentSettings.SupportMultiCurrency, refundPaymentRequest.Order);
            _apiClient.UseSettings(paypalPaymentSettings);

            decimal? refundAmount = null;
            // A full refund passes a null amount; only a partial refund sends the converted
            // figure.
            if (refundPaymentRequest.IsPartialRefund)
            {
                refundAmount = calculatedAmount;
            }

            var refundResult = await _apiClient.RefundCaptureAsync(
                refundPaymentRequest.Order.CaptureTransactionId,
                refundAmount,
                calculatedCurrency?.CurrencyCode ?? "USD");

            switch (refundResult?.Status?.ToUpperInvariant())
            {
                case "COMPLETED":
                case "PENDING":
                    // The new status is computed from store amounts, not the converted ones. With
                    // a total of 100, 30 already refunded and 70 requested, 100 ≥ 100 gives
                    // Refunded; requesting 20 gives 50 and PartiallyRefunded. PENDING also counts
                    // as success.
                    result.NewPaymentStatus = refundPaymentRequest.Order.RefundedAmount + refundPaymentRequest.AmountToRefund >= refundPaymentRequest.Order.OrderTotal
                        ? PaymentStatus.Refunded
                        : PaymentStatus.PartiallyRefunded;
                    break;
                default:
                    // Any other status, or a null response, becomes an error and returns before
                    // the debug log.
                    result.AddError($"PayPal refund failed: {refundResult?.Status}");
                    return result;
            }

            if (showDebugInfo)
            {
                await LogDebug($"<-- PayPalHttpClient.Refund {refundResult.Id} status: {refundResult.Status}");
            }
        }
        catch (PayPalApiException exc)
        {
            if (showDebugInfo)
            {
                await LogDebug($"Failed to refund PayPal capture {refundPaymentRequest.Order.CaptureTransactionId}. {exc.Message}");
            }

            result.AddError($"Paypal PayPal refund failed: {exc.Message}");
        }
        catch (Exception exc)
        {
            if (showDebugInfo)
            {
                await LogDebug($"Failed to refund PayPal capture {refundPaymentRequest.Order.CaptureTransactionId}. {exc.Message}");
            }

            // An error is added only if none exists yet, and an inner exception's message takes
            // precedence over the outer one.
            if (result.Success)
            {
                result.AddError(exc.InnerException?.Message ?? exc.Message);
            }
        }

        return result;
    }

    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(order.StoreId);

        try
        {
            if (showDebugInfo)
            {
                await LogDebug($"--> PayPalHttpClient.Void for order #{voidPaymentRequest.Order?.Id}. Client ID used: {paypalPaymentSettings.ClientId}");
            }

            // A void needs the authorization ID. ProcessPaymentAsync sets it only in Authorize
            // mode, so captured orders stop here without a PayPal call.
            var authorizationResultId = order.AuthorizationTransactionId;
            if (string.IsNullOrEmpty(authorizationResultId))
            {
                result.AddError("PayPal authorization transaction ID is missing.");
                return result;
            }

            _apiClient.UseSettings(paypalPaymentSettings);
            var voidResult = await _apiClient.VoidAuthorizationAsync(authorizationResultId);
            // The new payment status is derived from the status string that PayPal returns.
            result.NewPaymentStatus = ParsePaymentStatus(voidResult.Status);

            if (showDebugInfo)
            {
                await LogDebug($"<-- PayPalHttpClient.Void status: {voidResult.Status}");
            }
        }
        catch (PayPalApiException exc)
        {
            if (showDebugInfo)
            {
                await LogDebug($"Failed to void PayPal transactions for order #{voidPaymentRequest.Order?.Id}. {exc.Message}");
            }

            result.AddError($"PayPal void failed. {exc.Message}");
        }
        catch (Exception exc)
        {
            if (showDebugInfo)
            {
                await LogDebug($"Failed to void PayPal transactions for order #{voidPaymentRequest.Order?.Id}. {exc.Message}");
            }

            if (result.Success)
            {
                result.AddError(exc.InnerException?.Message ?? exc.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Recurring payments are not supported: processing just reports Pending, and cancelling always
    /// returns an error.
    /// </summary>
    public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        return Task.FromResult(new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending });
    }

    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult { Errors = ["Recurring payment not supported"] };
        return Task.FromResult(result);
    }

    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        // The order must be non-null, but re-posting is never offered.
        ArgumentNullException.ThrowIfNull(order);
        return Task.FromResult(false);
    }

    /// <summary>
    /// Validate form and build warnings
    /// </summary>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();
        // The token is used as sent, while the order ID is trimmed. When an order ID is present,
        // it must match the recorded one and the token is not checked. A missing token is a
        // warning only when no order ID was sent.
        var paymentToken = form[PayPalFastlaneDefaults.PaymentTokenFormField].ToString();
        var paypalOrderId = form[PayPalFastlaneDefaults.PaypalOrderIdFormField].ToString().Trim();

        if (!string.IsNullOrWhiteSpace(paypalOrderId))
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            if (!await IsCreatedPayPalOrderAsync(customer, paypalOrderId, store.Id))
            {
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalFastlaneCheckout.ProcessPaymentFromScratch"));
            }
        }
        else if (string.IsNullOrWhiteSpace(paymentToken))
        {
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalFastlaneCheckout.PaymentTokenMissing"));
        }

        return warnings;
    }

    /// <summary>
    /// Stores the submitted Fastlane order reference without performing checkout-critical PayPal work.
    /// </summary>
    public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var session = _httpContextAccessor.HttpContext?.Session;

        var paymentToken = form[PayPalFastlaneDefaults.PaymentTokenFormField].ToString();
        var paypalOrderId = form[PayPalFastlaneDefaults.PaypalOrderIdFormField].ToString().Trim();
        // The funding source is trimmed and lower-cased, but it only appears in the debug log.
        var fundingSource = form[PayPalFastlaneDefaults.FundingSourceFormField].ToString().Trim().ToLowerInvariant();

        // A submitted order ID that fails the created-order check is ignored. The method then
        // falls back to the token, and wipes stored state only when there is no token either.
        var usePaypalOrderId = !string.IsNullOrWhiteSpace(paypalOrderId) &&
            await IsCreatedPayPalOrderAsync(customer, paypalOrderId, store.Id);

        if (usePaypalOrderId)
        {
            if (session is not null)
            {
                await session.SetAsync(PayPalFastlaneDefaults.PaypalOrderId, paypalOrderId);
                session.Remove(PayPalFastlaneDefaults.PaymentToken);
            }

            // Saving one reference and nulling the other keeps the attributes from holding both a
            // token and an order ID at once.
            await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaypalOrderId, paypalOrderId, store.Id);
            await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaymentToken, null, store.Id);

            // Only the order-ID path adds a custom value; the token path returns a request with
            // none.
            request.CustomValues[PayPalFastlaneDefaults.PaypalOrderIdCustomValue] = paypalOrderId;

            if (showDebugInfo)
                await LogDebug($"--> GetPaymentInfo complete paypalOrderId: {paypalOrderId} fundingSource: {fundingSource}");
        }
        else if (!string.IsNullOrWhiteSpace(paymentToken))
        {
            if (session is not null)
            {
                await session.SetAsync(PayPalFastlaneDefaults.PaymentToken, paymentToken);
                session.Remove(PayPalFastlaneDefaults.PaypalOrderId);
            }

            await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaymentToken, paymentToken, store.Id);
            await _genericAttributeService.SaveAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaypalOrderId, null, store.Id);

            if (showDebugInfo)
                await LogDebug($"--> GetPaymentInfo complete payment token stored ({paymentToken.Length} chars)");
        }
        else
        {
            if (showDebugInfo && !string.IsNullOrWhiteSpace(paypalOrderId))
                await LogDebug($"--> GetPaymentInfo rejected untrusted paypalOrderId: {paypalOrderId}. CustomerId: {customer.Id}");

            // With no usable reference, the session entries and this store's token and order ID
            // attributes are all removed.
            await CleanupShippingSelectionSessionAsync(customer, store);
        }

        return request;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Capture, refund, partial refund and void are all advertised. Recurring payments are not, and
    /// the payment info step is not skipped.
    /// </summary>
    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    public PaymentMethodType PaymentMethodType => PaymentMethodType.Standard;

    public bool SkipPaymentInfo => false;

    #endregion

    #region Payment method Methods

    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.MelveVo.PayPalFastlaneCheckout.PaymentMethodDescription");
    }

    public override string GetConfigurationPageUrl()
    {
        // The admin configure path is appended to the store location returned by the web helper.
        return $"{_webHelper.GetStoreLocation()}Admin/PayPalFastlaneCheckoutSettings/Configure";
    }

    public Type GetPublicViewComponent()
    {
        return typeof(PayPalFastlanePaymentInfoViewComponent);
    }
    #endregion

}
