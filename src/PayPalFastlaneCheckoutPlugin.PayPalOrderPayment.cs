/*
 * Runs the server side of a PayPal payment for one nopCommerce order and returns the result
 * together with the PayPal payment source. It first checks that the PayPal order was created for
 * this customer and store, and that its first purchase unit matches the order total and currency.
 * It then reuses payments already present on an approved order, or else authorizes or captures
 * according to TransactMode. The chosen record goes to the post-process methods, and every failure
 * ends as an error on the result, never as a thrown exception.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Constants;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Newtonsoft.Json;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Components;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

/// <summary>
/// Represents PayPal Fastlane plugin
/// </summary>
public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IPaymentMethod, IMiscPlugin
{
    /// <summary>
    /// Process a payment
    /// </summary>
    /// <param name="paypalOrderId">PayPal order identifier</param>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <param name="customer">Customer</param>
    /// <param name="store">Store</param>
    /// <param name="settings">Plugin settings</param>
    /// <returns>Process payment result and the payment source</returns>
    public async Task<(ProcessPaymentResult ProcessPaymentResult, PaymentSourceResponse PaymentSource)> ProcessPaymentAsync(string paypalOrderId,
        ProcessPaymentRequest processPaymentRequest,
        Customer customer,
        Store store,
        PayPalFastlaneCheckoutSettings settings)
    {
        // The result starts as Pending so that every early return carries a defined status. The
        // payment source stays null until PayPal returns one.
        ProcessPaymentResult result = new()
        {
            NewPaymentStatus = PaymentStatus.Pending
        };
        PaymentSourceResponse? paymentSource = null;

        try
        {
            if (showDebugInfo)
            {
                await LogDebug(
                    $"Processing PayPal payment. paypalOrderId={paypalOrderId}, orderTotal={processPaymentRequest.OrderTotal}");
            }

            string unableToProcessPayment = await _localizationService.GetResourceAsync(PluginPayPalFastlaneLocales.PaymentErrorLabel);

            if (!await IsCreatedPayPalOrderAsync(
                    customer,
                    paypalOrderId,
                    store.Id))
            {
                if (showDebugInfo)
                {
                    await LogDebug(
                        $"PayPal order validation failed. paypalOrderId={paypalOrderId}, customerId={customer.Id}");
                }

                // The thrown NopException carries the localized message, so the catch below copies
                // it straight into the result errors.
                throw new NopException(unableToProcessPayment);
            }

            var (paypalAmount, paypalCurrencyCode) = await _paypalService.GetPayPalAmountAsync(processPaymentRequest.OrderTotal);
            var fastlaneOrderResponse = await _apiClient.GetOrderAsync(paypalOrderId);
            var purchaseUnit = fastlaneOrderResponse?.PurchaseUnits?.FirstOrDefault();

            if (fastlaneOrderResponse is null || purchaseUnit?.Amount is null)
            {
                throw new NopException(unableToProcessPayment);
            }

            // Amount strings must match exactly: if GetPayPalAmountAsync gives 10.00 while PayPal
            // holds 10.0, the check fails. The currency comparison ignores case, so usd matches
            // USD.
            if (!string.Equals(purchaseUnit.Amount.Value, paypalAmount, StringComparison.Ordinal)
                || !string.Equals(purchaseUnit.Amount.CurrencyCode, paypalCurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                if (showDebugInfo)
                {
                    await LogDebug(
                        $"PayPal order amount mismatch before capture. paypalAmount={purchaseUnit.Amount.Value}, currency={purchaseUnit.Amount.CurrencyCode}, nopAmount={paypalAmount}, currency={paypalCurrencyCode}");
                }

                throw new NopException(await _localizationService.GetResourceAsync(PluginPayPalFastlaneLocales.CheckoutOrderFailed));
            }

            // An approved order that already carries captures or authorizations triggers no new
            // authorize or capture call. Those payment IDs are first checked against existing
            // store orders, and the payment is rejected if any order already holds one of them.
            bool usePaymentInstruction = string.Equals(fastlaneOrderResponse.Status, PayPalFastlaneCheckoutDefaults.OrderStatusApproved, StringComparison.OrdinalIgnoreCase)
                && (purchaseUnit.Payments?.Captures?.Any() == true || purchaseUnit.Payments?.Authorizations?.Any() == true);

            if (usePaymentInstruction && await IsPaymentAlreadyUsedAsync(purchaseUnit.Payments))
            {
                if (showDebugInfo)
                {
                    await LogDebug("PayPal payment is already used. paypalOrderId=" + paypalOrderId + ".");
                }

                throw new NopException(unableToProcessPayment);
            }

            // The request ID is the order GUID joined to the PayPal order ID, so a retry for the
            // same pair sends the same value.
            var customRequestId = $"{processPaymentRequest.OrderGuid}-{paypalOrderId}";
            FastlaneOrderResponse? afterActionResponse = usePaymentInstruction
                ? fastlaneOrderResponse
                : settings.TransactMode == TransactMode.Authorize
                    ? await _apiClient.AuthorizeOrderAsync(paypalOrderId, customRequestId)
                    : await _apiClient.CaptureOrderAsync(paypalOrderId, customRequestId);

            // If the action response has no payment source, the source from the initial order
            // lookup is used instead.
            paymentSource = afterActionResponse?.PaymentSource ?? fastlaneOrderResponse.PaymentSource;

            var payments = afterActionResponse?.PurchaseUnits?.FirstOrDefault()?.Payments;

            // TransactMode decides which list is read, on the reuse path as well. In Authorize
            // mode only the first authorization is used; otherwise only the first capture is used.
            if (settings.TransactMode == TransactMode.Authorize)
            {
                var authorization = payments?.Authorizations?.FirstOrDefault();
                if (authorization is null)
                {
                    result.AddError("Authorization record not found");

                    return (result, paymentSource);
                }

                await PostProcessAuthorizationAsync(authorization, result);

                if (showDebugInfo)
                {
                    await LogDebug(
                        $"PayPal authorization handled. paypalTransactionId={authorization.Id}, status={authorization.Status}, processorResponse=" + BuildPaymentSummary(authorization.ProcessorResponse, paymentSource));
                }
            }
            else
            {
                var capture = payments?.Captures?.FirstOrDefault();

                if (capture is null)
                {
                    result.AddError("Capture record not found");

                    return (result, paymentSource);
                }

                await PostProcessCaptureAsync(capture, result);

                if (showDebugInfo)
                {
                    await LogDebug(
                        $"PayPal capture handled. paypalTransactionId={capture.Id}, status={capture.Status}, processorResponse=" + BuildPaymentSummary(capture.ProcessorResponse, paymentSource));
                }
            }
        }
        catch (PayPalApiException exception)
        {
            if (showDebugInfo)
            {
                await LogDebug(
                    "PayPal exception. message=" + exception.Message + ", response=" + exception.ResponseContent);
            }
            result.AddError(exception.Message);
        }
        catch (NopException exception)
        {
            if (showDebugInfo)
            {
                await LogDebug("PayPal exception. message=" + exception.Message);
            }
            result.AddError(exception.Message);
        }
        catch (Exception exception)
        {
            if (showDebugInfo)
            {
                await LogDebug(
                    "PayPal exception. message=" + exception.Message + ", stackTrace=" + exception.StackTrace);
            }
            await _logger.ErrorAsync("PayPal error: " + exception.Message, exception);
            result.AddError(await GetPaymentErrorMessageAsync());
        }

        return (result, paymentSource);
    }

    /// <summary>
    /// Gives the same localized label that ProcessPaymentAsync uses for validation failures.
    /// </summary>
    private async Task<string> GetPaymentErrorMessageAsync()
    {
        return await _localizationService.GetResourceAsync(PluginPayPalFastlaneLocales.PaymentErrorLabel);
    }
}
