/*
 * Checks the payment method's operations end to end. The shopper posts the payment info form, the
 * plug-in calls the in-memory PayPal server, and the host records the order; admin actions on the
 * order page then capture, refund or void it. PayPal webhook events come back to the plug-in's
 * endpoint. Every test first writes the plug-in's settings through SettingsAsync, because the
 * class's host and its saved settings last across all of its tests. Results are checked both in
 * the store (status, transaction ids, custom values) and in host.PayPal, the PayPal server's
 * record of orders and payments. Order counts taken before and after show that a refused payment
 * writes nothing.
 */
using System.Net;
using System.Text;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Xunit;

namespace PayPalFastlaneCheckout.Tests;

// Jobs 9-16 and 26: the host's order processing and admin order page → the plug-in → the PayPal stand-in, and the
// stand-in's webhooks → the plug-in's webhook endpoint (a host of its own: these tests place and change orders).
public class PaymentJobsTests(HostFixture host) : IClassFixture<HostFixture>
{
    const string SystemName = "Misc.PayPalFastlaneCheckout", PaymentInfo = "Checkout/PaymentInfo";
    /// <summary>
    /// The plug-in's webhook endpoint under the store URL. The API client registers it with PayPal,
    /// and the unsigned posts at the end go straight to it.
    /// </summary>
    static readonly string WebhookUrl = NopHost.HostStart.StoreUrl + "paypalfastlanecheckout/webhook/";

    /// <summary>
    /// Loads the stored settings, sets the client credentials and transaction mode, then runs more,
    /// so more can still override them (the fee test clears ClientId), and saves. With more left
    /// null, every other setting stays as the previous test left it.
    /// </summary>
    Task SettingsAsync(TransactMode mode, Action<PayPalFastlaneCheckoutSettings> more = null) => host.InScopeAsync(async sp =>
    {
        var service = sp.GetRequiredService<ISettingService>();
        var settings = await service.LoadSettingAsync<PayPalFastlaneCheckoutSettings>();
        (settings.ClientId, settings.ClientSecret, settings.TransactMode) = ("standin-client", "standin-secret", mode);
        more?.Invoke(settings);
        await service.SaveSettingAsync(settings);
    });

    /// <summary>
    /// The kind sits inside the token, and the tests choose the PayPal outcome through it:
    /// "decline" gives a declined capture and "pending" a pending one.
    /// </summary>
    static string Token(string kind) => $"tok-{kind}-{Guid.NewGuid():N}";

    // the shopper posts the payment info form; the host validates it, takes the payment info and places the order
    async Task<HttpResponseMessage> PayAsync(params (string Name, string Value)[] form)
    {
        // Placing an order empties the cart, so it is refilled before each post. Without this, a
        // second payment in the same test would have nothing to pay for.
        await host.FillCartAsync();
        return await host.PostFormAsync(PaymentInfo, form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
    }

    /// <summary>
    /// A placed order answers with a redirect to /checkout/completed/{id}, and the id is the last
    /// path segment. For example, "/checkout/completed/12" gives order 12, which is then loaded
    /// from the root service provider.
    /// </summary>
    async Task<Order> PlacedAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("/checkout/completed/", response.Headers.Location!.OriginalString);
        var id = int.Parse(response.Headers.Location.OriginalString.Split('/').Last());
        return await host.Services.GetRequiredService<IOrderService>().GetOrderByIdAsync(id);
    }

    /// <summary>
    /// Chains the post to the placement check. t.Result is read only after the post has finished,
    /// and Unwrap flattens the task that ContinueWith wraps around PlacedAsync's own task.
    /// </summary>
    Task<Order> PayByCardAsync(string kind) => PayAsync((PayPalFastlaneDefaults.PaymentTokenFormField, Token(kind))).ContinueWith(t => PlacedAsync(t.Result)).Unwrap();

    /// <summary>
    /// Reads the order table directly, so a refused payment can be shown to leave the count
    /// unchanged.
    /// </summary>
    int OrderCount => host.Services.GetRequiredService<IRepository<Order>>().Table.Count();

    // the admin presses a button on the host's order page; returns the page after the redirect
    async Task<string> AdminAsync(string action, Order order, params (string, string)[] fields)
    {
        // The order id is sent as the first field. The client does not follow redirects, so the
        // redirect is asserted and its target fetched by hand to read the admin's result message.
        var response = await host.PostAdminAsync("Admin/Order/" + action, fields.Prepend(("id", order.Id.ToString())).ToArray());
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await host.Client.GetStringAsync(response.Headers.Location);
    }

    // the checkout's "createpaypalorder": a PayPal button order for the cart, kept as the one this customer may pay with
    async Task<string> CreateButtonOrderAsync()
    {
        // Needs a filled cart, because the PayPal order is built for the cart as it is at that
        // moment; a later cart change makes the amounts differ.
        var response = await host.PostFormAsync("paypalfastlanecheckout/createpaypalorder", new Dictionary<string, string> { ["fundingSource"] = "paypal" });
        return System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync())!["orderId"]!.GetValue<string>();
    }

    /// <summary>
    /// Posts only the PayPal order id and the funding source, with no card token. Callers fill the
    /// cart first.
    /// </summary>
    Task<HttpResponseMessage> PayWithButtonOrderAsync(string payPalOrderId) => host.PostFormAsync(PaymentInfo, new Dictionary<string, string>
    {
        [PayPalFastlaneDefaults.PaypalOrderIdFormField] = payPalOrderId, [PayPalFastlaneDefaults.FundingSourceFormField] = "paypal"
    });

    [Fact] // job 9: description, configuration URL, hidden without a client id, fixed/percentage fee, supported operations
    public async Task PaymentMethodFacts()
    {
        // With an empty ClientId the method is expected to be hidden, and with
        // AdditionalFeePercentage off the fee of 2.5 comes back unchanged.
        await SettingsAsync(TransactMode.AuthorizeAndCapture, s => (s.ClientId, s.AdditionalFee, s.AdditionalFeePercentage) = ("", 2.5m, false));
        await host.FillCartAsync();
        var (hidden, feeFixed) = await host.InScopeAsync(async sp =>
        {
            var method = await sp.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(SystemName);
            Assert.Equal("Pay by card or PayPal with Fastlane", await method.GetPaymentMethodDescriptionAsync());
            Assert.Equal(NopHost.HostStart.StoreUrl + "Admin/PayPalFastlaneCheckoutSettings/Configure", method.GetConfigurationPageUrl());
            // Capture, full and partial refund, and void are supported, and the payment info step
            // is not skipped. Recurring payments are not supported and cannot be cancelled.
            Assert.True(method.SupportCapture && method.SupportRefund && method.SupportPartiallyRefund && method.SupportVoid && !method.SkipPaymentInfo);
            Assert.Equal(RecurringPaymentType.NotSupported, method.RecurringPaymentType);
            Assert.False((await method.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Success);
            Assert.False(await method.CanRePostProcessPaymentAsync(new Order()));
            // Customer 1's cart, which FillCartAsync has just filled.
            var cart = await sp.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(await sp.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(1));
            return (await method.HidePaymentMethodAsync(cart), await sp.GetRequiredService<IPaymentService>().GetAdditionalHandlingFeeAsync(cart, SystemName));
        });
        Assert.True(hidden);
        Assert.Equal(2.5m, feeFixed);

        // SettingsAsync has put the client id back, so the method shows. With the percentage flag
        // on, a fee of 10 means 10 % of the sub-total.
        await SettingsAsync(TransactMode.AuthorizeAndCapture, s => (s.AdditionalFee, s.AdditionalFeePercentage) = (10m, true));
        var (shown, feePercent) = await host.InScopeAsync(async sp =>
        {
            var method = await sp.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(SystemName);
            var cart = await sp.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(await sp.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(1));
            return (!await method.HidePaymentMethodAsync(cart), await sp.GetRequiredService<IPaymentService>().GetAdditionalHandlingFeeAsync(cart, SystemName));
        });
        Assert.True(shown);
        Assert.Equal(6.25m, feePercent); // 10 % of the 62.50 sub-total
        // The fee is set back to 0 so that later tests in this class pay the plain 75.00 total.
        await SettingsAsync(TransactMode.AuthorizeAndCapture, s => s.AdditionalFee = 0);
        // The configuration page named by GetConfigurationPageUrl opens for the admin client.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("Admin/PayPalFastlaneCheckoutSettings/Configure")).StatusCode);
    }

    [Fact] // job 10 (untrusted order): nothing, or a PayPal order id not made for this customer, is refused with the localized warning
    public async Task PaymentForm_RefusesNothingAndUntrustedOrderIds()
    {
        await SettingsAsync(TransactMode.AuthorizeAndCapture);
        var before = OrderCount;
        // A post with neither a token nor an order id gets the missing-details warning.
        var empty = await (await PayAsync()).Content.ReadAsStringAsync();
        Assert.Contains("<p class=\"warning\">The payment details are missing. Please enter them again.</p>", empty);
        // A well-formed 17-character id that createpaypalorder never made for this customer is
        // refused.
        var untrusted = await (await PayAsync((PayPalFastlaneDefaults.PaypalOrderIdFormField, "ABCDEFGHIJ1234567"))).Content.ReadAsStringAsync();
        Assert.Contains("<p class=\"warning\">The PayPal order does not belong to this checkout. Please start the payment again.</p>", untrusted);
        Assert.Equal(before, OrderCount);
        // the page itself cannot show the plug-in's payment form: its view path is built from PluginLog.Folder ("")
        Assert.Contains("The view &#x27;Components/PayPalFastlanePaymentInfo//Views/PaymentInfo.cshtml&#x27; was not found", untrusted);
    }

    [Fact] // job 11 (declined capture): a card token pays the cart; a declined capture places no order, a pending one an unpaid order
    public async Task CardToken_CreatesCapturesAndRecordsTheOrder()
    {
        await SettingsAsync(TransactMode.AuthorizeAndCapture);
        var order = await PayByCardAsync("visa-avsfail");

        // The newest PayPal order by creation time is the one this payment made.
        var payPalOrder = host.PayPal.Orders.Values.OrderByDescending(o => o.Created).First();
        var unit = payPalOrder.Units[0]!;
        // Under AuthorizeAndCapture the intent is CAPTURE. The unit total of 75.00 is the 62.50
        // item total plus 12.50 of other amounts in the breakdown.
        Assert.Equal(("CAPTURE", "75.00"), (payPalOrder.Intent, unit["amount"]!["value"]!.ToString()));
        Assert.Equal("62.50", unit["amount"]!["breakdown"]!["item_total"]!["value"]!.ToString());
        Assert.Equal(2, unit["items"]!.AsArray().Count);
        Assert.Equal("1 Main Street", unit["shipping"]!["address"]!["address_line_1"]!.ToString());
        // custom_id carries the order GUID, which the webhook test later finds in the event's
        // resource.
        Assert.Equal(order.OrderGuid.ToString(), unit["custom_id"]!.ToString());

        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The order's capture id is the id of the single payment on the PayPal order.
        Assert.Equal(payPalOrder.Pays.Single().Id, order.CaptureTransactionId);
        Assert.Equal("COMPLETED", order.CaptureTransactionResult);
        var values = CustomValues.FromXml(order.CustomValuesXml);
        // All three of these custom values are filled from the card payment's details.
        Assert.Equal(3, new[] { "AVS result", "CVV2 result", "Paid with" }.Count(name => !string.IsNullOrEmpty(values[name]?.ToString())));
        Assert.Contains("VISA", values["Paid with"]!.ToString()!, StringComparison.OrdinalIgnoreCase);

        var before = OrderCount;
        // A declined capture sends back the payment page (200) with PayPal's reason, and no order
        // is written.
        var declined = await PayAsync((PayPalFastlaneDefaults.PaymentTokenFormField, Token("decline")));
        Assert.Equal(HttpStatusCode.OK, declined.StatusCode);
        Assert.Contains("The capture was declined - [DECLINED]", await declined.Content.ReadAsStringAsync());
        Assert.Equal(before, OrderCount);

        // a capture PayPal still holds (PENDING) places the order, unpaid
        Assert.Equal(PaymentStatus.Pending, (await PayByCardAsync("pending")).PaymentStatus);
    }

    [Fact] // job 12 (mismatched order, payment already used): a button order made for this customer, approved, is captured
    public async Task ButtonOrder_IsCheckedThenCaptured()
    {
        await SettingsAsync(TransactMode.AuthorizeAndCapture, s => s.Enable = true);
        await host.FillCartAsync();
        // The order is made and approved for the current cart. The cart then grows by one unit of
        // product 2, so the amounts no longer match and payment is refused without writing an
        // order.
        var mismatched = await CreateButtonOrderAsync();
        await host.ApproveAsync(mismatched);
        await host.InScopeAsync(async sp => await sp.GetRequiredService<IShoppingCartService>().AddToCartAsync(await sp.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(1),
            await sp.GetRequiredService<Nop.Services.Catalog.IProductService>().GetProductByIdAsync(2), ShoppingCartType.ShoppingCart, 1)); // the cart changed after
        var before = OrderCount;
        Assert.Contains(">The order amount has changed. Please review your order and pay again.<", await (await PayWithButtonOrderAsync(mismatched)).Content.ReadAsStringAsync());
        Assert.Equal(before, OrderCount);

        // Refilling restores the expected cart before a fresh order is made and approved with a
        // payer email.
        await host.FillCartAsync();
        var payPalOrderId = await CreateButtonOrderAsync();
        Assert.Equal("APPROVED", (await host.ApproveAsync(payPalOrderId, "buyer@example.com"))["status"]!.ToString());
        var order = await PlacedAsync(await PayWithButtonOrderAsync(payPalOrderId));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        var values = CustomValues.FromXml(order.CustomValuesXml);
        Assert.Equal(payPalOrderId, values["PayPal order ID"]);
        // The payer's email from the approval is kept in the order's custom values.
        Assert.Contains("buyer@example.com", values["Payer account"]?.ToString());

        // the same PayPal order again, for a new cart of the same amount: refused (PayPal: already captured)
        await host.FillCartAsync();
        // A new cart of the same amount passes the amount check, but PayPal reports the order as
        // already captured, so the store refuses it. Only the one successful payment added an
        // order, hence before + 1.
        var again = await (await PayWithButtonOrderAsync(payPalOrderId)).Content.ReadAsStringAsync();
        Assert.Contains("The order has already been processed.", again);
        Assert.Equal(before + 1, OrderCount);
    }

    [Fact] // job 13: the admin captures an authorized order
    public async Task Capture_AnAuthorizedOrder()
    {
        // Authorize mode leaves the order Authorized. The admin's Capture makes it Paid with a new
        // 17-character capture id, and PayPal's authorization becomes CAPTURED.
        await SettingsAsync(TransactMode.Authorize);
        var order = await PayByCardAsync("visa");
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        var page = await AdminAsync("Capture", order);
        Assert.Contains("The order has been captured.", page);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Matches("^[A-Z0-9]{17}$", order.CaptureTransactionId);
        Assert.Equal("CAPTURED", host.PayPal.Orders.Values.SelectMany(o => o.Pays).Single(p => p.Id == order.AuthorizationTransactionId).Status);
    }

    [Fact] // job 14 (partial then full refund): full refund of one order; partial refunds of another up to its total
    public async Task Refund_FullAndPartial()
    {
        await SettingsAsync(TransactMode.AuthorizeAndCapture);
        var full = await PayByCardAsync("visa");
        // A full refund returns the whole 75.00.
        Assert.Contains("The order has been refunded.", await AdminAsync("Refund", full));
        Assert.Equal((PaymentStatus.Refunded, 75m), (full.PaymentStatus, full.RefundedAmount));

        var partial = await PayByCardAsync("mastercard");
        // Refunding 10.00 leaves 65.00 refundable, so 70.00 is refused with the host's message and
        // nothing changes. Refunding 65.00 then brings the total refunded to 75.00, which sets the
        // status to Refunded and PayPal's capture to REFUNDED.
        await AdminAsync("PartiallyRefund", partial, ("amountToRefund", "10.00"));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 10m), (partial.PaymentStatus, partial.RefundedAmount));
        var tooMuch = await AdminAsync("PartiallyRefund", partial, ("amountToRefund", "70.00"));
        Assert.Contains("Cannot do partial refund for order.", tooMuch);
        await AdminAsync("PartiallyRefund", partial, ("amountToRefund", "65.00"));
        Assert.Equal((PaymentStatus.Refunded, 75m), (partial.PaymentStatus, partial.RefundedAmount));
        Assert.Equal("REFUNDED", host.PayPal.Orders.Values.SelectMany(o => o.Pays).Single(p => p.Id == partial.CaptureTransactionId).Status);
    }

    [Fact] // job 15 (void): the admin voids an authorized order
    public async Task Void_AnAuthorizedOrder()
    {
        // Void works on an authorization, so Authorize mode is set. The order becomes Voided and
        // PayPal's authorization VOIDED.
        await SettingsAsync(TransactMode.Authorize);
        var order = await PayByCardAsync("visa");
        Assert.Contains("The order has been voided.", await AdminAsync("Void", order));
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
        Assert.Equal("VOIDED", host.PayPal.Orders.Values.SelectMany(o => o.Pays).Single(p => p.Id == order.AuthorizationTransactionId).Status);
    }

    [Fact] // job 26: the API client's webhook calls (create, get, delete) and its client token
    public async Task ApiClient_WebhookCallsAndClientToken()
    {
        await SettingsAsync(TransactMode.AuthorizeAndCapture);
        await host.InScopeAsync(async sp =>
        {
            // Each call goes through the plug-in's API client to PayPal. The created webhook reads
            // back with the same URL, the client token starts with "CT-", and after deletion the
            // lookup returns null.
            var client = sp.GetRequiredService<PayPalFastlaneApiClient>();
            var created = await client.CreateWebhookAsync(WebhookUrl);
            Assert.Equal(WebhookUrl, (await client.GetWebhookAsync(created.Id)).Url);
            Assert.StartsWith("CT-", await client.GenerateClientTokenAsync("127.0.0.1"));
            Assert.True(await client.DeleteWebhookAsync(created.Id));
            Assert.Null(await client.GetWebhookAsync(created.Id));
        });
    }

    [Fact] // job 16 (bad signature): signed events reach the plug-in, whose order lookup compares with PluginLog.SystemName ("")
    public async Task Webhook_VerifiesSignaturesButMatchesNoOrder()
    {
        // The webhook is created first so that its id can be saved in the settings, with debug
        // info on, before the order is paid.
        var webhookId = await host.InScopeAsync(async sp => (await sp.GetRequiredService<PayPalFastlaneApiClient>().CreateWebhookAsync(WebhookUrl)).Id);
        await SettingsAsync(TransactMode.AuthorizeAndCapture, s => (s.WebhookId, s.showDebugInfo) = (webhookId, true));
        var order = await PayByCardAsync("visa");
        // the merchant refunds the capture at PayPal; PayPal tells the store
        var refundId = await host.InScopeAsync(async sp => (await sp.GetRequiredService<PayPalFastlaneApiClient>().RefundCaptureAsync(order.CaptureTransactionId, null, "USD")).Id);

        // The PayPal server signs the event about the refund and sends it. status_code is what the
        // store's endpoint answered.
        var sent = await host.SendWebhookAsync(webhookId, "PAYMENT.CAPTURE.REFUNDED", refundId);
        Assert.Equal(200, (int)sent["status_code"]!);
        Assert.Equal(order.OrderGuid.ToString(), sent["event"]!["resource"]!["custom_id"]!.ToString());
        // the order is found by its GUID, then dropped: its PaymentMethodSystemName is not PluginLog.SystemName ("")
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The ZENDATRALogger log holds the lookup line with the order's GUID, while the order
        // itself stays Paid.
        var log = Encoding.UTF8.GetString(await host.InScopeAsync(sp => sp.GetRequiredService<MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger.ZENDATRALogger>().ReadAllBytesAsync()));
        Assert.Contains($"Order not found > {order.OrderGuid}", log);

        // the same event with a forged signature, and without PayPal's headers: refused
        var forged = new StringContent(sent["event"]!.ToJsonString(), Encoding.UTF8, "application/json");
        // Every PayPal transmission header is present, but the signature is not one PayPal made,
        // so verification has to fail.
        foreach (var (name, value) in new[] { ("AUTH-ALGO", "HMACSHA256"), ("CERT-URL", "https://api-m.sandbox.paypal.com/v1/notifications/certs/CERT-STAND-IN"),
            ("TRANSMISSION-ID", Guid.NewGuid().ToString()), ("TRANSMISSION-SIG", "Zm9yZ2Vk"), ("TRANSMISSION-TIME", DateTime.UtcNow.ToString("s") + "Z") })
            forged.Headers.Add("PAYPAL-" + name, value);
        // The failed check answers 400 and writes the verification-failure message to the host's
        // log table.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync(WebhookUrl, forged)).StatusCode);
        Assert.Contains(host.Services.GetRequiredService<IRepository<Log>>().Table, l => l.ShortMessage == "PayPal webhook signature verification failed.");
        // A post with no PayPal headers at all is also refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync(WebhookUrl, new StringContent(sent["event"]!.ToJsonString()))).StatusCode);
        // Debug info is switched off again, because the settings stay in place for later tests in
        // this class.
        await SettingsAsync(TransactMode.AuthorizeAndCapture, s => s.showDebugInfo = false);
    }
}
