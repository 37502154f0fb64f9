/*
 * Implements a nopCommerce payment method that charges through PayPal Fastlane and later captures
 * authorizations. ProcessPaymentAsync finds the pending PayPal order id, first in the HTTP session
 * and then in a store-scoped customer attribute. It applies the store's settings to the shared API
 * client and hands off to one of two overloads, depending on whether an id was found. On success
 * it adjusts the result: it trims AVS/CVV and, for ids marked as Fastlane, moves the transaction
 * id and may set Authorized. It then clears the stored id. CaptureAsync later captures by the
 * order's AuthorizationTransactionId.
 */
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Components;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// Represents PayPal Fastlane Checkout plugin
    /// </summary>
    public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IMiscPlugin, IPaymentMethod
    {
        #region Fields
        /// <summary>
        /// Copied once from the injected settings in the constructor, so per-store settings loaded
        /// later never change whether debug output is written.
        /// </summary>
        private bool showDebugInfo;
        /// <summary>
        /// Sink for LogDebug; every caller checks showDebugInfo before writing to it.
        /// </summary>
        private readonly ZENDATRALogger _log;

        private readonly IWebHelper _webHelper;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly ICustomerService _customerService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IPayPalService _paypalService;
        private readonly IRepository<Order> _orderRepository;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared client whose configuration comes from the last UseSettings call; both payment and
        /// capture paths call UseSettings with store-specific settings before using it.
        /// </summary>
        private readonly PayPalFastlaneApiClient _apiClient;
        /// <summary>
        /// Injected settings, not loaded per store; they supply ClientId, the additional fee values
        /// and the debug flag.
        /// </summary>
        private readonly PayPalFastlaneCheckoutSettings _pluginSettings;
        #endregion

        #region Ctor
        /// <summary>
        /// Ctor
        /// </summary>
        public PayPalFastlaneCheckoutPlugin(
            IWebHelper webHelper,
            ILocalizationService localizationService,
            ISettingService settingService,
            ICustomerService customerService,
            IStoreService storeService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IGenericAttributeService genericAttributeService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IHttpContextAccessor httpContextAccessor,
            IPayPalService paypalService,
            IRepository<Order> orderRepository,
            ILogger logger,
            PayPalFastlaneApiClient apiClient,
            PayPalFastlaneCheckoutSettings pluginSettings,
            ZENDATRALogger zendatraLogger)
        {
            _webHelper = webHelper;
            _localizationService = localizationService;
            _settingService = settingService;
            _customerService = customerService;
            _storeService = storeService;
            _workContext = workContext;
            _storeContext = storeContext;
            _genericAttributeService = genericAttributeService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _httpContextAccessor = httpContextAccessor;
            _paypalService = paypalService;
            _orderRepository = orderRepository;
            _logger = logger;
            _apiClient = apiClient;
            _pluginSettings = pluginSettings;
            // Snapshot taken here; flipping the setting at runtime has no effect on this instance.
            showDebugInfo = _pluginSettings.showDebugInfo;
            _log = zendatraLogger;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Thin wrapper so call sites stay short; it performs no filtering itself.
        /// </summary>
        private Task LogDebug(string message)
        {
            return _log.Debug(message);
        }

        /// <summary>
        /// Parses the PayPal order status into a nopCommerce payment status.
        /// </summary>
        /// <param name="status">PayPal order status string.</param>
        /// <returns>A <see cref="PaymentStatus"/> value matching the PayPal status.</returns>
        private PaymentStatus ParsePaymentStatus(string? status)
        {
            // Maps null to empty so ToLowerInvariant cannot throw; an empty status then falls
            // through to Pending.
            status ??= string.Empty;

            var result = PaymentStatus.Pending;
            // Matching is case-insensitive: "COMPLETED" becomes "completed" and maps to Paid. Any
            // status not listed, such as "declined", keeps the Pending default.
            switch (status.ToLowerInvariant())
            {
                case "completed":
                    result = PaymentStatus.Paid;
                    break;
                case "captured":
                    result = PaymentStatus.Paid;
                    break;
                case "pending":
                    result = PaymentStatus.Pending;
                    break;
                case "refunded":
                    result = PaymentStatus.Refunded;
                    break;
                case "voided":
                    result = PaymentStatus.Voided;
                    break;
                case "partially_refunded":
                    result = PaymentStatus.PartiallyRefunded;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Copies a capture into the payment result. A blank status adds an error and leaves the
        /// ids and payment status untouched.
        /// </summary>
        private async Task ApplyCaptureAsync(ProcessPaymentResult result, CaptureDetail capture)
        {
            if (string.IsNullOrWhiteSpace(capture.Status))
            {
                result.AddError(PayPalFastlaneCheckoutDefaults.PaypalMissingSummaryError);
                return;
            }

            // The id, raw status and mapped status all come from the same capture, so
            // CaptureTransactionResult always holds the unmapped PayPal text.
            result.CaptureTransactionId = capture.Id;
            result.CaptureTransactionResult = capture.Status;
            result.NewPaymentStatus = ParsePaymentStatus(capture.Status);

            if (showDebugInfo)
                await LogDebug($"Fastlane capture {capture.Id} with status {capture.Status}");

            // Runs last so AVS/CVV are only filled once the capture itself was accepted.
            ApplyProcessorSignals(result, capture.ProcessorResponse);
        }

        /// <summary>
        /// A null response leaves the result unchanged. Blank codes never overwrite a value already
        /// on the result, and non-blank codes are stored trimmed.
        /// </summary>
        private static void ApplyProcessorSignals(ProcessPaymentResult result, ProcessorResponse? processorResponse)
        {
            if (processorResponse == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(processorResponse.AvsCode))
            {
                result.AvsResult = processorResponse.AvsCode.Trim();
            }

            if (!string.IsNullOrWhiteSpace(processorResponse.CvvCode))
            {
                result.Cvv2Result = processorResponse.CvvCode.Trim();
            }
        }

        /// <summary>
        /// Null parts render as empty text, for example "AVS: ; CVV: ; Code: ; Source: " followed
        /// by whatever GetSourceName returns for a null source.
        /// </summary>
        private static string BuildPaymentSummary(
            ProcessorResponse? processorResponse,
            PaymentSourceResponse? paymentSource)
        {
            return $"AVS: {processorResponse?.AvsCode}; CVV: {processorResponse?.CvvCode}; " +
                $"Code: {processorResponse?.ResponseCode}; Source: {PaymentDetailsHelper.GetSourceName(paymentSource)}";
        }
        #endregion

        #region Methods
        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Fails fast on a null request, before any lookup or session access.
            ArgumentNullException.ThrowIfNull(processPaymentRequest, nameof(processPaymentRequest));

            // Get customer and store
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId) ??
                throw new NopException($"Customer ({processPaymentRequest.CustomerId}) could not be loaded");
            // Both lookups throw NopException rather than continuing with a missing customer or
            // store.
            var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId) ??
                throw new NopException($"Store ({processPaymentRequest.StoreId}) could not be loaded");

            // HttpContext is null outside a request, so the session lookup is skipped and only the
            // customer attribute is consulted.
            var session = _httpContextAccessor.HttpContext?.Session;
            string? paypalOrderId = null;
            if (session != null)
            {
                paypalOrderId = await session.GetAsync<string>(PayPalFastlaneDefaults.PaypalOrderId);
            }

            // Fallback to the id saved as a generic attribute for this customer in this store,
            // used when the session had no usable value.
            if (string.IsNullOrWhiteSpace(paypalOrderId))
            {
                paypalOrderId = await _genericAttributeService.GetAttributeAsync<string>(
                    customer,
                    PayPalFastlaneDefaults.PaypalOrderId,
                    store.Id);
            }

            // Load settings and configure API client
            var settings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(store.Id);
            // Settings are loaded for the request's store and pushed into the shared client before
            // either payment overload runs.
            _apiClient.UseSettings(settings);

            // Execute payment flow
            var (result, paymentSource) = !string.IsNullOrWhiteSpace(paypalOrderId)
                ? await ProcessPaymentAsync(paypalOrderId, processPaymentRequest, customer, store, settings)
                : await ProcessPaymentAsync(customer, store, processPaymentRequest, settings);

            // Apply additional payment details (AVS, CVV, authorization expiration time, etc)
            if (result.Success)
            {
                // Failures in these follow-up steps are only logged and never flip result.Success,
                // so a charged payment is still reported as successful.
                try
                {
                    // Runs before PostProcessIsCompletedPaymentAsync, so that step sees the result
                    // after any Fastlane adjustment has moved CaptureTransactionId and changed the
                    // status.
                    await ApplyPaymentDetailsAsync(processPaymentRequest, result, paymentSource, customer, store);
                    await PostProcessIsCompletedPaymentAsync(processPaymentRequest, paymentSource, result, customer, store);
                }
                catch (Exception exc)
                {
                    // Logged with no customer attached; the exception object is passed through for
                    // the stack trace.
                    await _logger.ErrorAsync("PayPal Fastlane: Unable to attach payment details. " + exc.Message, exc, null);
                }
            }

            // Clear session
            await ClearFastlaneSessionStateAsync(customer, store);

            // The stored order id has been cleared from the session and the customer attribute
            // whether or not the payment succeeded. An exception thrown by the payment overloads
            // skips that clearing.
            return result;
        }

        /// <summary>
        /// Clears Fastlane checkout state from session and customer attributes
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="store">Store</param>
        private async Task ClearFastlaneSessionStateAsync(Customer customer, Store store)
        {
            // Clear session
            var session = _httpContextAccessor.HttpContext?.Session;
            // Without an HTTP context there is no session to clear; the customer attribute is
            // still reset below.
            if (session != null)
            {
                // Writes a null string under the key, so the next GetAsync returns no usable id
                // and the attribute fallback is used.
                await session.SetAsync(PayPalFastlaneDefaults.PaypalOrderId, default(string));
            }

            // Clear customer attributes
            await _genericAttributeService.SaveAttributeAsync<string>(
                customer,
                PayPalFastlaneDefaults.PaypalOrderId,
                null,
                store.Id);
        }

        /// <summary>
        /// Applies additional payment details to the ProcessPaymentResult including AVS and CVV2
        /// </summary>
        /// <param name="processPaymentRequest">Payment request containing order details</param>
        /// <param name="result">Process payment result (modified in-place)</param>
        /// <param name="paymentSource">Payment source response from PayPal</param>
        /// <param name="customer">Customer</param>
        /// <param name="store">Store</param>
        private async Task ApplyPaymentDetailsAsync(
            ProcessPaymentRequest processPaymentRequest,
            ProcessPaymentResult result,
            PaymentSourceResponse? paymentSource,
            Customer customer,
            Store store)
        {
            // Without a capture id there is nothing to derive an order id from, so the result is
            // returned unchanged.
            if (result.CaptureTransactionId == null || string.IsNullOrWhiteSpace(result.CaptureTransactionId))
                return;

            // Takes the segment before the first '-', so "ABC-F12" yields "ABC"; an id without '-'
            // is used whole.
            var paypalOrderId = result.CaptureTransactionId.Split('-').First();

            // Logged only when debug output is on; the derived id is what
            // HandleFastlaneCustomerAsync will query.
            if (showDebugInfo)
                await LogDebug($"PayPal order found: {paypalOrderId}");

            // Set Avs and Cvv2
            var avsValue = result.AvsResult;
            // Trims again any AVS value already on the result; blank values are left as they are.
            if (!string.IsNullOrWhiteSpace(avsValue))
                result.AvsResult = avsValue.Trim();

            var cvvValue = result.Cvv2Result;
            // Same treatment for the CVV2 code.
            if (!string.IsNullOrWhiteSpace(cvvValue))
                result.Cvv2Result = cvvValue.Trim();

            // Authorization details
            var isFastlane = result.CaptureTransactionId.Split('-').ElementAtOrDefault(1)?.Contains('F') == true;

            // Only Fastlane payments get immediate fund access
            if (isFastlane)
            {
                // Fastlane is detected when the second '-' segment contains 'F': "ABC-F12"
                // qualifies, while "ABC" has no second segment and does not. For those ids the
                // transaction id moves to SubscriptionTransactionId and CaptureTransactionId is
                // cleared.
                result.SubscriptionTransactionId = result.CaptureTransactionId;
                result.CaptureTransactionId = null;

                // Save authorization
                if (await HandleFastlaneCustomerAsync(
                    customer,
                    store.Id,
                    paypalOrderId))
                {
                    // Authorized is set only when the PayPal order is confirmed COMPLETED;
                    // otherwise the status set earlier in the flow stays.
                    result.NewPaymentStatus = PaymentStatus.Authorized;
                }
            }
        }

        /// <summary>
        /// Check the PayPal order of a Fastlane customer and mark the customer as processed when it is completed
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="paypalOrderId">PayPal order identifier</param>
        private async Task<bool> HandleFastlaneCustomerAsync(Customer customer, int storeId, string? paypalOrderId)
        {
            // A blank id returns false without any API call.
            if (string.IsNullOrWhiteSpace(paypalOrderId))
                return false;

            try
            {
                // Uses the client configured by the last UseSettings call, which in the payment
                // flow is the store's settings.
                var paypalOrder = await _apiClient.GetOrderAsync(paypalOrderId);

                if (paypalOrder == null)
                    return false;

                // An exact, case-sensitive match on "COMPLETED", unlike ParsePaymentStatus, so
                // "completed" in lower case counts as not completed.
                if (paypalOrder.Status == "COMPLETED")
                {
                    // The processed flag is stored per store, so the same customer in another
                    // store is not marked.
                    await _genericAttributeService.SaveAttributeAsync(
                        customer,
                        PayPalFastlaneDefaults.IsProcessedPaypalCustomer,
                        true,
                        storeId);
                }
                else
                {
                    return false;
                }
            }
            catch (PayPalApiException exc)
            {
                // API errors are swallowed and reported as false, and written to the debug log
                // only when it is on.
                if (showDebugInfo)
                    await LogDebug("PayPal API error: " + exc.Message);

                return false;
            }
            catch (Exception exc)
            {
                // Any other exception also yields false, so the caller never sees a throw from
                // this method.
                if (showDebugInfo)
                    await LogDebug("Error: " + exc.Message);

                return false;
            }

            // Reached only on the COMPLETED path, after the attribute is saved.
            return true;
        }
        #endregion

        #region Checkout Related
        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            //nothing
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>Result</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            // Hides the method whenever the injected settings have no ClientId; the cart is not
            // inspected.
            return Task.FromResult(string.IsNullOrWhiteSpace(_pluginSettings.ClientId));
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>Additional handling fee</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            // Delegates the fee to nopCommerce using the configured fixed amount and percentage.
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _pluginSettings.AdditionalFee, _pluginSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Capture payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            // Starts without errors; each failure path adds one and returns this same object.
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;

            // Settings come from the order's store, while the debug flag still comes from the
            // injected settings.
            var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(order.StoreId);

            try
            {
                if (showDebugInfo)
                    await LogDebug($"Capture payment started for Order Id {capturePaymentRequest.Order?.Id}, Client Id: {paypalPaymentSettings.ClientId}");

                var authorizationId = order.AuthorizationTransactionId;

                // Without a stored authorization id there is nothing to capture, so an error is
                // returned before any conversion or API call.
                if (string.IsNullOrEmpty(authorizationId))
                {
                    result.AddError("Payment reference not found for existing order");
                    return result;
                }

                // Converts the order total, honoring the multi-currency setting; the returned
                // currency may be null.
                var (totalOrderCurrency, currency) = await _paypalService.ConvertOrderAmountAsync(
                    capturePaymentRequest.Order.OrderTotal,
                    paypalPaymentSettings.SupportMultiCurrency,
                    capturePaymentRequest.Order);

                // Configure API client
                _apiClient.UseSettings(paypalPaymentSettings);

                // Falls back to "USD" when no currency, or no currency code, is returned.
                var captureResponse = await _apiClient.CaptureAuthorizationAsync(
                    authorizationId,
                    totalOrderCurrency,
                    currency?.CurrencyCode ?? "USD");

                // The status is upper-cased for comparison, so "declined" and "DECLINED" are both
                // treated as a failure.
                var orderStatus = captureResponse?.Status?.ToUpperInvariant();
                // A null response and FAILED or DECLINED are errors. Any other status is accepted
                // and mapped, so "PENDING" gives Pending rather than an error.
                if (captureResponse == null || orderStatus == "FAILED" || orderStatus == "DECLINED")
                {
                    result.AddError($"Capture failed with status: {captureResponse?.Status}");
                    return result;
                }

                // The PayPal capture id becomes the order's capture transaction id, with the raw
                // status kept alongside it.
                result.CaptureTransactionId = captureResponse.Id;
                result.CaptureTransactionResult = captureResponse.Status;
                result.NewPaymentStatus = ParsePaymentStatus(captureResponse.Status);

                if (showDebugInfo)
                    await LogDebug($"Capture {captureResponse.Id} with status {captureResponse.Status}");
            }
            catch (PayPalApiException pex)
            {
                if (showDebugInfo)
                    await LogDebug($"Capture failed for Order Id {capturePaymentRequest.Order?.Id}. {pex.Message}");

                // The PayPal API message is passed to the caller with a fixed prefix.
                result.AddError("PayPal capture failed: " + pex.Message);
            }
            catch (Exception exc)
            {
                if (showDebugInfo)
                    await LogDebug($"An error occurred while capturing payment for Order Id {capturePaymentRequest.Order?.Id}. {exc.Message}");

                // Adds an error only if none was recorded yet, preferring the inner exception's
                // message when there is one.
                if (result.Success)
                {
                    result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
                }
            }

            // Success is true only when no error was added on any path.
            return result;
        }

        #endregion
    }

}
