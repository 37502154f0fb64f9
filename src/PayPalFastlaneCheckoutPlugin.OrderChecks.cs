/*
 * Checks used around payment: whether a PayPal order ID is the one recorded for this customer and
 * store, and whether PayPal's capture or authorization IDs already belong to a store order. Also
 * provides debug logging that is gated by showDebugInfo.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using AddressEntity = Nop.Core.Domain.Common.Address;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

/// <summary>
/// PayPal Fastlane One-Page Checkout Plugin.
/// </summary>
public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IMiscPlugin, IPaymentMethod
{
    private async Task<bool> IsCreatedPayPalOrderAsync(
        Customer? customer,
        string paypalOrderId,
        int storeId)
    {
        // A null customer, or an ID that fails the API client's format check, is rejected before
        // any attribute lookup.
        if (customer == null || !PayPalFastlaneApiClient.IsValidOrderId(paypalOrderId))
            return false;

        var createdOrderId = await _genericAttributeService.GetAttributeAsync<string?>(customer,
            PayPalFastlaneDefaults.CreatedPayPalOrderId, storeId);

        // The ordinal comparison is exact and case-sensitive, so a stored ABC does not accept abc.
        // With no stored attribute, a valid ID never matches.
        return string.Equals(createdOrderId, paypalOrderId, StringComparison.Ordinal);
    }

    private async Task<bool> IsPaymentAlreadyUsedAsync(Payments? payments)
    {
        // Null payments, null lists and empty IDs all collapse into empty lists. For example,
        // captures with IDs C1 and an empty string yield just C1.
        var captureIds = payments?.Captures?
            .Select(c => c.Id)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList() ?? new();

        var authorizationIds = payments?.Authorizations?
            .Select(a => a.Id)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList() ?? new();

        if (!captureIds.Any() && !authorizationIds.Any())
            return false;

        // An order counts as a reuse if its capture ID is among the capture IDs, or its
        // authorization ID is among the authorization IDs.
        return await _orderRepository.Table.AnyAsync(order =>
            captureIds.Contains(order.CaptureTransactionId) ||
            authorizationIds.Contains(order.AuthorizationTransactionId));
    }

    private async Task DebugLogAsync(string message)
    {
        // Logging needs both the debug flag and a logger instance; without either, the message is
        // dropped.
        if (!showDebugInfo || _log == null)
            return;

        await _log.LogMessageAsync(message);
    }
}
