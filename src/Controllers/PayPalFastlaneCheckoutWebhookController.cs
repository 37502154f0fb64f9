/*
 * Receives PayPal webhook POSTs, verifies them, and applies authorization, capture and refund
 * events to the matching nopCommerce orders. WebhookEventsHandler reads the raw body once,
 * requires a configured webhook id and the PAYPAL-AUTH-ALGO header, and has the API client verify
 * the signature against that raw text. It then reads the resource type and passes the same raw
 * string to one of three handlers, each of which deserializes it into its own resource model. Each
 * handler finds the order through FindOrderAsync and then moves it through IOrderProcessingService
 * according to the resource status, comparing or converting amounts in the PayPal-side currency.
 * Debug output goes through LogAsync and depends on the showDebugInfo setting, which is read once
 * in the constructor.
 */
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Controllers;

/// <summary>
/// webhook implementation
/// <para>https://developer.paypal.com/api/rest/webhooks/#link-overview</para>
/// </summary>
public class PayPalFastlaneCheckoutWebhookController : BasePluginController
{
	#region Fields

	private readonly IOrderService _orderService;
	private readonly IOrderProcessingService _orderProcessingService;
	private readonly ICurrencyService _currencyService;
	private readonly IRepository<Order> _orderRepository;
	private readonly ISettingService _settingService;
	private readonly IPayPalService _paypalService;
	private readonly ILogger _logger;
	private readonly PayPalFastlaneApiClient _apiClient;
	private readonly PayPalFastlaneCheckoutSettings _pluginSettings;

	//Define if there is needed to log debug info
	private bool _logDebugInfo;

	private readonly ZENDATRALogger _zendatraLogger;

	#endregion

	#region Ctor

	public PayPalFastlaneCheckoutWebhookController(
		IOrderService orderService,
		IOrderProcessingService orderProcessingService,
		ICurrencyService currencyService,
		IRepository<Order> orderRepository,
		ISettingService settingService,
		IPayPalService paypalService,
		ILogger logger,
		PayPalFastlaneApiClient apiClient,
		PayPalFastlaneCheckoutSettings pluginSettings,
		ZENDATRALogger zendatraLogger)
	{
		_orderService = orderService;
		_orderProcessingService = orderProcessingService;
		_currencyService = currencyService;
		_orderRepository = orderRepository;
		_settingService = settingService;
		_paypalService = paypalService;
		_logger = logger;
		_apiClient = apiClient;
		_pluginSettings = pluginSettings;

		// The flag is copied once here, so changing the setting later does not affect an instance
		// that already exists.
		_logDebugInfo = _pluginSettings.showDebugInfo;
		_zendatraLogger = zendatraLogger;
	}

	#endregion

	#region Utils

	/// <summary>
	/// Logs the specified message though the NopCommerce logger
	/// </summary>
	/// <param name="message">The message</param>
	private async Task LogAsync(string message)
	{
		// Returns without logging when debug info is off or no logger was supplied.
		if (!_logDebugInfo || _zendatraLogger == null)
			return;

		await _zendatraLogger.LogMessageAsync(message);
	}

	/// <summary>
	/// Each call inserts a new note rather than changing an existing one. Notes are always hidden
	/// from the customer and stamped with the current UTC time.
	/// </summary>
	private async Task UpdateOrderNoteAsync(Order order, string note)
	{
		await _orderService.InsertOrderNoteAsync(new OrderNote
		{
			OrderId = order.Id,
			Note = note,
			DisplayToCustomer = false,
			CreatedOnUtc = DateTime.UtcNow
		});
	}

	/// <summary>
	/// Lookup order is custom_id, then invoice_id (each used only if it parses as a GUID), then the
	/// capture id, then the authorization id. Once an order is found, the remaining candidates are
	/// skipped. For example, a custom_id of "abc" fails to parse, so a valid GUID in invoice_id is
	/// used instead.
	/// </summary>
	private async Task<Order> FindOrderAsync(string customId, string invoiceId, string captureId = null, string authorizationId = null)
	{
		Order order = null;

		var candidateOrderIds = new[] { customId, invoiceId };
		foreach (var candidateOrderId in candidateOrderIds)
		{
			if (order != null || string.IsNullOrWhiteSpace(candidateOrderId))
				continue;

			if (!Guid.TryParse(candidateOrderId, out var orderGuid))
				continue;

			order = await _orderService.GetOrderByGuidAsync(orderGuid);
		}

		if (order == null && !string.IsNullOrWhiteSpace(captureId))
			order = await _orderRepository.Table.FirstOrDefaultAsync(o =>
				o.CaptureTransactionId == captureId &&
				o.PaymentMethodSystemName == PluginLog.SystemName &&
				!o.Deleted);

		if (order == null && !string.IsNullOrWhiteSpace(authorizationId))
			order = await _orderRepository.Table.FirstOrDefaultAsync(o =>
				o.AuthorizationTransactionId == authorizationId &&
				o.PaymentMethodSystemName == PluginLog.SystemName &&
				!o.Deleted);

		// The GUID lookups do not filter by payment method or the deleted flag. This final check
		// therefore rejects orders found that way that are deleted or paid with another method,
		// comparing the system name case-insensitively.
		if (order == null || order.Deleted || !PluginLog.SystemName.Equals(order.PaymentMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
			return null;

		return order;
	}

	private static string GetResourceId(IList<Link> links, string resourceName)
	{
		// Takes the first link whose rel is "self" in any case and whose href contains
		// "/{resourceName}/". A null link list or no match yields null.
		var selfLink = links?.FirstOrDefault(link =>
			"self".Equals(link?.Rel, StringComparison.OrdinalIgnoreCase) &&
			link.Href?.Contains($"/{resourceName}/", StringComparison.OrdinalIgnoreCase) == true)?.Href;
		if (string.IsNullOrEmpty(selfLink))
			return null;

		// Trailing slashes are trimmed before splitting, so an href ending in
		// "/authorizations/ABC/" still yields "ABC" as the last segment.
		var pathOfSelfLink = selfLink.TrimEnd('/').Split('/');
		var resourceId = pathOfSelfLink.LastOrDefault();
		// The segment is returned only if IsValidOrderId accepts it. Otherwise null is returned,
		// and FindOrderAsync then skips that lookup.
		if (!PayPalFastlaneApiClient.IsValidOrderId(resourceId))
			return null;

		return resourceId;
	}

	private static bool CanProcessVoidedAuthorization(Order order)
	{
		// Failure statuses (denied, expired, declined) are applied only while the order is still
		// Authorized or Pending. Orders already paid, refunded or voided are left unchanged.
		return order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Pending;
	}

	private async Task<decimal> GetWebhookOrderTotalAsync(Order order)
	{
		// Settings are loaded for the order's own store, so SupportMultiCurrency comes from the
		// store that placed the order rather than from the injected settings.
		var paypalSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(order.StoreId);

		//webhook amounts use the PayPal order currency, which matches the order currency or primary store currency when multi-currency is enabled
		var (orderTotal, _) = await _paypalService.ConvertOrderAmountAsync(
			order.OrderTotal,
			paypalSettings.SupportMultiCurrency,
			order);
		// Only the converted amount is used; the second tuple element is discarded.
		return orderTotal;
	}

	#endregion

	#region WebHook actions

	/// <summary>
	/// PayPal webhook
	/// </summary>
	/// <returns></returns>
	// Only authorization, capture and refund resources are processed
	[HttpPost]
	public async Task<IActionResult> WebhookEventsHandler()
	{
		if(_logDebugInfo)
			await LogAsync("START Webhook");

		try
		{
			var rawRequestString = string.Empty;
			// The body is read in full as UTF-8 up front because the exact raw text is needed both
			// for signature verification and for each handler's own deserialization.
			using (var stream = new StreamReader(Request.Body, Encoding.UTF8))
			{
				rawRequestString = await stream.ReadToEndAsync();
			}

			// With no webhook id configured, events are answered with 200 OK without being
			// verified or processed.
			if (string.IsNullOrEmpty(_pluginSettings.WebhookId))
			{
				if (_logDebugInfo)
					await LogAsync("webhook id is empty, skipped");

				return Ok();
			}

			// Requests without the PAYPAL-AUTH-ALGO header are rejected with 400 before any
			// verification call is made.
			if (string.IsNullOrEmpty(Request.Headers["PAYPAL-AUTH-ALGO"]))
			{
				if (_logDebugInfo)
					await LogAsync("webhook algorythm not exists in headers, exited");

				return BadRequest();
			}

			// Verification uses the request headers, the configured webhook id and the unmodified
			// body. A failure is logged as a warning even when debug logging is off, and the
			// request gets a 400 response.
			var isValidSignature = await _apiClient.VerifyWebhookSignatureAsync(Request.Headers, _pluginSettings.WebhookId, rawRequestString);
			if (!isValidSignature)
			{
				await _logger.WarningAsync("PayPal webhook signature verification failed.");
				return BadRequest();
			}

			if (_logDebugInfo)
				await LogAsync("webhook request > " + rawRequestString);

			var webhookEventData = JsonConvert.DeserializeObject<WebhookEvent>(rawRequestString);
			// The type is lowercased so that matching ignores case. A missing body or field gives
			// null, which falls to the default branch and is answered with 200.
			var webhookResourceType = webhookEventData?.ResourceType?.ToLowerInvariant();
			if (_logDebugInfo)
				await LogAsync("webhookResourceType > " + webhookResourceType);

			switch (webhookResourceType)
			{
				case "authorization":
					await CheckAuthorizationAsync(rawRequestString);
					break;
				case "capture":
					await CheckCaptureAsync(rawRequestString);
					break;
				case "refund":
					await CheckRefundAsync(rawRequestString);
					break;
				default:
					{
						if (_logDebugInfo)
							await LogAsync($"ResourceType of the webhook is unknown > {webhookResourceType}");
					}
					break;
			}

			return Ok();
		}
		catch (Exception exc)
		{
			// Any exception, including one thrown by a handler after it has already changed an
			// order, is logged as an error and still answered with 200, so the event is
			// acknowledged as received.
			await _logger.ErrorAsync("PayPal webhook error", exc);
			//simply skip any error because there is no sense to write order notes
			if (_logDebugInfo)
				await LogAsync($"Something went wrong! > {exc.InnerException?.Message ?? exc.Message} >>> {exc.StackTrace}");

			return Ok();
		}
	}

	private async Task CheckAuthorizationAsync(string rawRequestString)
	{
		//details https://developer.paypal.com/api/rest/webhooks/event-names/#link-authorizationevents
		var webhookEvent = JsonConvert.DeserializeObject<WebhookEventV2<AuthorizationWebhookResource>>(rawRequestString);
		var authorizationData = webhookEvent?.Resource;
		if (authorizationData == null)
		{
			if (_logDebugInfo)
				await LogAsync("empty auth object");

			return;
		}

		if (_logDebugInfo)
			await LogAsync($"auth id - '{authorizationData.Id}'; auth status - '{authorizationData.Status}'; order guid (custom_id) - '{authorizationData.CustomId}'");

		// Lookup uses custom_id, invoice_id and the authorization id itself; no capture id exists
		// for this resource.
		var order = await FindOrderAsync(authorizationData.CustomId, authorizationData.InvoiceId, null, authorizationData.Id);
		if (order == null)
		{
			if (_logDebugInfo)
				await LogAsync($"Order not found > {authorizationData.CustomId}");

			return;
		}

		// Every found order gets a note containing the full event JSON before the status is
		// examined, even for statuses that cause no change.
		await UpdateOrderNoteAsync(order, $"AUTHORIZATION webhook. Authorization status is '{authorizationData.Status}'. Event data: {rawRequestString}");

		switch (authorizationData.Status?.ToLowerInvariant())
		{
			case "created": //The authorization request succeeded
				{
					// NumberStyles.Any with the invariant culture accepts values such as
					// "1,234.50". If the amount is missing or unparseable, handling stops after
					// the note.
					if (!decimal.TryParse(authorizationData.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var processedAmount))
						break;

					// Totals are compared after rounding to two decimals with banker's rounding.
					// For example, a PayPal value of 10.005 rounds to 10.00 and matches an order
					// total of 10.00. The order is marked authorized only if the amounts match and
					// nopCommerce allows the transition.
					var orderTotal = await GetWebhookOrderTotalAsync(order);
					//process payment
					if (Math.Round(processedAmount, 2) == Math.Round(orderTotal, 2) &&
						_orderProcessingService.CanMarkOrderAsAuthorized(order))
					{
						// The transaction id and result are saved before MarkAsAuthorizedAsync, so
						// the order already carries them when its payment status changes.
						order.AuthorizationTransactionId = authorizationData.Id;
						order.AuthorizationTransactionResult = authorizationData.Status;
						await _orderService.UpdateOrderAsync(order);

						await _orderProcessingService.MarkAsAuthorizedAsync(order);

						if (_logDebugInfo)
							await LogAsync($"Redirecting to the page with the order (Order ID: {order.Id})");
					}

					break;
				}
			case "denied": //The authorization request failed
			case "expired":
				{
					if (!CanProcessVoidedAuthorization(order))
					{
						if (_logDebugInfo)
							await LogAsync($"Order (Order ID: {order.Id}) has payment status '{order.PaymentStatus}', authorization status '{authorizationData.Status}' is skipped");

						break;
					}

					order.CaptureTransactionResult = authorizationData.Status;
					// The order status is reset to Pending and then re-evaluated by
					// CheckOrderStatusAsync from the order's current state.
					order.OrderStatus = OrderStatus.Pending;

					await _orderService.UpdateOrderAsync(order);

					await _orderProcessingService.CheckOrderStatusAsync(order);

					if (_logDebugInfo)
						await LogAsync($"Order (Order ID: {order.Id}) was updated, authorization status '{authorizationData.Status}'");
					break;
				}
			case "pending": //some additional action is required, more details in status_details parameter
				break;
			case "voided": //The authorization was voided
				{
					// This branch runs only when nopCommerce allows an offline void. The event's
					// authorization id then overwrites the stored one before the void.
					if (_orderProcessingService.CanVoidOffline(order))
					{
						order.AuthorizationTransactionId = authorizationData.Id;
						order.AuthorizationTransactionResult = authorizationData.Status;

						await _orderService.UpdateOrderAsync(order);

						await _orderProcessingService.VoidOfflineAsync(order);

						if (_logDebugInfo)
							await LogAsync($"Redirecting to the page with the order (Order ID: {order.Id})");
					}

					break;
				}
		}
	}

	private async Task CheckCaptureAsync(string rawRequestString)
	{
		//https://developer.paypal.com/api/rest/webhooks/event-names/#link-captureevents
		var webhookEvent = JsonConvert.DeserializeObject<WebhookEventV2<CaptureWebhookResource>>(rawRequestString);
		var captureData = webhookEvent?.Resource;
		if (captureData == null)
		{
			if (_logDebugInfo)
				await LogAsync("empty capture object");

			return;
		}

		if (_logDebugInfo)
			await LogAsync($"capture id - '{captureData.Id}'; capture status - '{captureData.Status}'; order guid (custom_id) - '{captureData.CustomId}'");

		// Besides the GUIDs and the capture id, the lookup can fall back to an authorization id
		// taken from a self link that points at an authorizations resource.
		var order = await FindOrderAsync(
			customId: captureData.CustomId,
			invoiceId: captureData.InvoiceId,
			captureId: captureData.Id,
			authorizationId: GetResourceId(captureData.Links, "authorizations"));
		if (order == null)
		{
			if (_logDebugInfo)
				await LogAsync($"Order not found > {captureData.CustomId}");

			return;
		}

		await UpdateOrderNoteAsync(order, $"CAPTURE webhook. Capture status is '{captureData.Status}'. Event data: {rawRequestString}");

		switch (captureData.Status?.ToLowerInvariant())
		{
			case "completed": //The funds for this capture were credited to the payee's PayPal account
				{
					if (!decimal.TryParse(captureData.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var processedAmount))
						break;

					var orderTotal = await GetWebhookOrderTotalAsync(order);
					//process payment
					if (Math.Round(processedAmount, 2) == Math.Round(orderTotal, 2))
					{
						// When the amounts match but the order cannot be marked paid, for example
						// because an earlier delivery of the event already did so, nothing on the
						// order changes.
						if (!_orderProcessingService.CanMarkOrderAsPaid(order))
							break;

						order.CaptureTransactionId = captureData.Id;
						order.CaptureTransactionResult = captureData.Status;
						await _orderService.UpdateOrderAsync(order);

						await _orderProcessingService.MarkOrderAsPaidAsync(order);

						if (_logDebugInfo)
							await LogAsync($"Redirecting to the page with the order (Order ID: {order.Id})");
					}
					else
					{
						// A mismatch is always logged as an error and added as a note, whatever
						// the debug setting. The order's payment state is left as it was.
						var logMessage = $"LOG | WEBHOOK > CheckCaptureAsync > PayPal amount: {processedAmount}, order amount: {orderTotal}, order id: {order.Id}. The order was not marked as paid.";
						await _logger.ErrorAsync(logMessage);

						await UpdateOrderNoteAsync(order, logMessage);

						if (_logDebugInfo)
							await LogAsync("Amount mismatch > " + logMessage);
					}

					break;
				}
			case "declined": //https://developer.paypal.com/api/rest/response-codes/#capture-refund_failed_response_codes
			case "denied": //The funds could not be captured
				{
					if (!CanProcessVoidedAuthorization(order))
					{
						if (_logDebugInfo)
							await LogAsync($"Order (Order ID: {order.Id}) has payment status '{order.PaymentStatus}', capture status '{captureData.Status}' is skipped");

						break;
					}

					// The stored result combines the status with the reason, for example "DECLINED
					// - " with a trailing dash when PayPal gives no reason.
					order.CaptureTransactionResult = $"{captureData.Status} - {captureData.StatusDetails?.Reason}";
					order.OrderStatus = OrderStatus.Pending;

					await _orderService.UpdateOrderAsync(order);

					await _orderProcessingService.CheckOrderStatusAsync(order);

					if (_logDebugInfo)
						await LogAsync($"Order (Order ID: {order.Id}) was updated, capture status '{captureData.Status}'");

					break;
				}
			case "refunded": //The funds for this capture were refunded
				{
					// A refunded capture triggers a full offline refund whenever nopCommerce
					// allows it. No amount check is made and no note is added beyond the event
					// note written above.
					if (_orderProcessingService.CanRefundOffline(order))
					{
						await _orderProcessingService.RefundOfflineAsync(order);
						if (_logDebugInfo)
							await LogAsync($"Order (Order ID: {order.Id}) was refunded");
					}
				}
				break;
		}
	}

	private async Task CheckRefundAsync(string rawRequestString)
	{
		//details https://developer.paypal.com/api/rest/webhooks/event-names/#link-refundevents
		var webhookEvent = JsonConvert.DeserializeObject<WebhookEventV2<RefundWebhookResource>>(rawRequestString);
		var refund = webhookEvent?.Resource;
		if (refund == null)
		{
			if (_logDebugInfo)
				await LogAsync("empty refund object");

			return;
		}

		if (_logDebugInfo)
			await LogAsync($"refund id - '{refund.Id}'; status - '{refund.Status}'; order guid (custom_id) - '{refund.CustomId}'");

		// Only completed refunds continue. Because this handler writes notes only after recording
		// a refund, other statuses leave no trace on the order.
		if (!"completed".Equals(refund.Status, StringComparison.OrdinalIgnoreCase))
		{
			if (_logDebugInfo)
				await LogAsync($"Status is not completed but {refund.Status}");

			return;
		}

		// Lookup uses the GUIDs and then the capture id found in the refund's links; no
		// authorization id is tried.
		var order = await FindOrderAsync(
			customId: refund.CustomId,
			invoiceId: refund.InvoiceId,
			captureId: GetResourceId(refund.Links, "captures"));
		if (order == null)
		{
			if (_logDebugInfo)
				await LogAsync($"Order not found > {refund.CustomId}");

			return;
		}

		// Only orders in the Paid status are refunded. A second partial refund on an order that is
		// already PartiallyRefunded is therefore skipped.
		if (order.PaymentStatus != PaymentStatus.Paid)
		{
			if (_logDebugInfo)
				await LogAsync($"Order (Order ID: {order.Id}) is not refunded, payment status is {order.PaymentStatus}");

			return;
		}

		// The amount defaults to the full order total when PayPal's value can't be parsed, which
		// leads to the full-refund branch below.
		var refundedAmount = order.OrderTotal;
		if (decimal.TryParse(refund.Amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var paypalRefundedAmount))
		{
			var paypalSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(order.StoreId);

			//webhook refund amounts use the PayPal order/capture currency and must be converted back before recording the refund in nopCommerce
			refundedAmount = paypalSettings.SupportMultiCurrency && order.CurrencyRate > decimal.Zero
				? Math.Round(paypalRefundedAmount / order.CurrencyRate, 2)
				: paypalRefundedAmount;
		}

		// An amount below the total that nopCommerce accepts as a partial refund is recorded as a
		// partial refund. Otherwise, including an amount equal to or above the total, a full
		// offline refund is tried if allowed. For example, 30 against an order total of 20 takes
		// the full-refund branch.
		if (refundedAmount < order.OrderTotal &&
			_orderProcessingService.CanPartiallyRefundOffline(order, refundedAmount))
		{
			await _orderProcessingService.PartiallyRefundOfflineAsync(order, refundedAmount);
			await UpdateOrderNoteAsync(order, $"REFUND webhook. Order partially refunded: {refundedAmount}");

			if (_logDebugInfo)
				await LogAsync($"Order (Order ID: {order.Id}) was partially refunded: {refundedAmount}");
		}
		else if (_orderProcessingService.CanRefundOffline(order))
		{
			await _orderProcessingService.RefundOfflineAsync(order);
			await UpdateOrderNoteAsync(order, $"REFUND webhook. Order refunded: {refundedAmount}");

			if (_logDebugInfo)
				await LogAsync($"Order (Order ID: {order.Id}) was refunded");
		}
	}

	#endregion
}
