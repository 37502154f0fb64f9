/*
 * Pays for an order with a PayPal Fastlane payment token. The token is taken from the session when
 * there is a current HTTP context, and otherwise from the customer's generic attribute for the
 * given store. _paypalService.CreatePaymentAsync makes the payment, and the settings' TransactMode
 * then decides whether an authorization or a capture is looked for in the response. When the
 * create response lacks one, _apiClient authorizes or captures by the response Id. Whatever is
 * found goes, with the result, to PostProcessAuthorizationAsync or PostProcessCaptureAsync.
 * Failures inside the try become errors on the returned result rather than thrown exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

/// <summary>
/// Represents the PayPal Fastlane checkout plugin.
/// </summary>
public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IMiscPlugin, IPaymentMethod
{
    public async Task<(ProcessPaymentResult ProcessPaymentResult, PaymentSourceResponse? PaymentSource)> ProcessPaymentAsync(
        Customer customer,
        Store store,
        ProcessPaymentRequest processPaymentRequest,
        PayPalFastlaneCheckoutSettings settings)
    {
        // Stays null when the payment is never created; after that it follows the latest PayPal
        // response that carries a payment source.
        PaymentSourceResponse? paymentSource = null;
        // HttpContext is null outside a request, so the session lookup is skipped and only the
        // stored attribute is tried.
        var session = _httpContextAccessor.HttpContext?.Session;
        string? paymentToken = null;

        if (session is not null)
            paymentToken = await session.GetAsync<string>(PayPalFastlaneDefaults.PaymentToken);

        // A blank session value also counts as missing, so the store-scoped generic attribute is
        // the fallback in both cases.
        if (string.IsNullOrWhiteSpace(paymentToken))
            paymentToken = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaymentToken, store.Id);

        // Created before the try so that every catch below can add its error to the same object
        // that is returned.
        var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };

        try
        {
            // Thrown inside the try, so a missing token ends in the NopException handler as an
            // error on the result, not as an exception to the caller.
            if (string.IsNullOrWhiteSpace(paymentToken))
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.Misc.PayPalFastlaneCheckout.PaymentTokenMissing") ?? "");

            // Only the token's length is logged, never the token itself.
            if (showDebugInfo)
                await LogDebug($"Payment token: {paymentToken.Length} chars");

            var response = await _paypalService.CreatePaymentAsync(processPaymentRequest, paymentToken);
            if (showDebugInfo)
                await LogDebug($"Created Payment: {response.Id}, Status: {response.Status}");

            paymentSource = response.PaymentSource;

            if (settings.TransactMode == TransactMode.Authorize)
            {
                // Only the first authorization of the first purchase unit is used; any others are
                // ignored.
                var authorization = response.PurchaseUnits?.FirstOrDefault()?.Payments?.Authorizations?
                    .FirstOrDefault();

                // The authorize call happens only when the create response carries no
                // authorization, so an order already authorized at creation gets no second call.
                if (authorization is null)
                {
                    var authorizedOrder = await _apiClient.AuthorizeOrderAsync(response.Id!);
                    authorization = authorizedOrder?.PurchaseUnits?.FirstOrDefault()?.Payments?.Authorizations?
                        .FirstOrDefault();
                    // The authorize response's payment source wins when present; otherwise the one
                    // from the create response is kept.
                    paymentSource = authorizedOrder?.PaymentSource ?? paymentSource;
                }

                if (authorization is not null)
                {
                    await PostProcessAuthorizationAsync(authorization, result);

                    if (showDebugInfo)
                        await LogDebug(
                            $"Authorized: {authorization.Id}, Status: {authorization.Status}, Processor: " + BuildPaymentSummary(authorization.ProcessorResponse, paymentSource));
                }
                else
                    result.AddError("The authorization was not found in the PayPal response.");
            }
            else
            {
                // Any TransactMode other than Authorize takes this path, which works the same way
                // as the authorize branch but with captures and CaptureOrderAsync.
                var capture = response.PurchaseUnits?.FirstOrDefault()?.Payments?.Captures?
                    .FirstOrDefault();

                if (capture is null)
                {
                    var capturedOrder = await _apiClient.CaptureOrderAsync(response.Id!);
                    capture = capturedOrder?.PurchaseUnits?.FirstOrDefault()?.Payments?.Captures?
                        .FirstOrDefault();
                    paymentSource = capturedOrder?.PaymentSource ?? paymentSource;
                }

                if (capture is not null)
                {
                    await PostProcessCaptureAsync(capture, result);

                    if (showDebugInfo)
                        await LogDebug(
                            $"Captured: {capture.Id}, Status: {capture.Status}, Processor: " + BuildPaymentSummary(capture.ProcessorResponse, paymentSource));
                }
                else
                    result.AddError("The capture was not found in the PayPal response.");
            }
        }
        catch (PayPalApiException ex)
        {
            // PayPal API failures also log the raw response body; only the exception message goes
            // to the result.
            if (showDebugInfo)
                await LogDebug(
                    $"Error: {ex.Message}{Environment.NewLine}Response: {ex.ResponseContent}");
            result.AddError(ex.Message);
        }
        catch (NopException ex)
        {
            // Catches the missing-token case above as well as other NopExceptions, passing the
            // message through unchanged.
            if (showDebugInfo)
                await LogDebug($"Error: {ex.Message}");
            result.AddError(ex.Message);
        }
        catch (Exception ex)
        {
            if (showDebugInfo)
                await LogDebug(
                    $"Error: {ex.Message}{Environment.NewLine}Stack: {ex.StackTrace}");
            // The full exception goes to the error log, while the result gets the text from
            // GetPaymentErrorMessageAsync instead of the raw message.
            await _logger.ErrorAsync($"Unexpected error: {ex.Message}", ex);
            result.AddError(await GetPaymentErrorMessageAsync());
        }

        // A failure still yields a result and possibly a payment source, so callers must check the
        // result's errors.
        return (result, paymentSource);
    }
}
