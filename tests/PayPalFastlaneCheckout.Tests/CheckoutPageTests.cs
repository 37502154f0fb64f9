/*
 * Shopper gathers HostFixture extensions for the checkout tests. ReadyAsync enables the plug-in
 * and fills the cart; ShopperAsync and AttributeAsync read the first customer in a new scope;
 * PostAsync posts form fields to a checkout action and parses its JSON; PlaceOrderAsync posts the
 * page's own form; and PlacedOrderAsync loads the order named by the completed-page redirect.
 * CheckoutPageTests then checks the cart redirect filter, the page's content, contact emails, and
 * the disabled, empty-cart and show-cart branches.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Xunit;

namespace PayPalFastlaneCheckout.Tests;

// The shopper's steps on the plug-in's checkout (paypalfastlanecheckout/), through the host's HTTP routes
static class Shopper
{
    /// <summary>
    /// Page has no leading slash because the client resolves it against its base address; PageUrl
    /// and CartUrl carry one because they are compared with Location headers.
    /// </summary>
    public const string Page = "paypalfastlanecheckout/", SystemName = "Misc.PayPalFastlaneCheckout";
    // where the checkout's and the cart's redirects lead
    public const string PageUrl = "/paypalfastlanecheckout", CartUrl = "/cart";

    // the plug-in enabled with PayPal credentials (the stand-in takes any), and the shopper's cart filled
    public static async Task ReadyAsync(this HostFixture host, Action<PayPalFastlaneCheckoutSettings> change = null)
    {
        // Settings are saved in their own scope and committed before the cart is filled and before
        // any request reads them.
        await host.InScopeAsync(async sp =>
        {
            var service = sp.GetRequiredService<ISettingService>();
            // The current settings are loaded, so values set by earlier tests persist unless
            // overwritten here.
            var settings = await service.LoadSettingAsync<PayPalFastlaneCheckoutSettings>();
            (settings.Enable, settings.ClientId, settings.ClientSecret, settings.SkipShoppingCartPage) = (true, "checkout-client", "checkout-secret", false);
            // The change runs after the fixed values, so it can override them, as the disabled
            // test does with Enable = false.
            change?.Invoke(settings);
            await service.SaveSettingAsync(settings);
        });
        await host.FillCartAsync();
    }

    /// <summary>
    /// The shopper is the customer with the lowest Id; First throws if there is no customer.
    /// </summary>
    public static Task<T> ShopperAsync<T>(this HostFixture host, Func<IServiceProvider, Customer, Task<T>> work) =>
        host.InScopeAsync(sp => work(sp, sp.GetRequiredService<IRepository<Customer>>().Table.OrderBy(c => c.Id).First()));

    /// <summary>
    /// Reads the attribute for store id 1.
    /// </summary>
    public static Task<string> AttributeAsync(this HostFixture host, string key) =>
        host.ShopperAsync((sp, c) => sp.GetRequiredService<IGenericAttributeService>().GetAttributeAsync<string>(c, key, 1));

    public static async Task<JsonNode> PostAsync(this HostFixture host, string action, params (string Name, string Value)[] fields)
    {
        // The response is disposed after its body is read; JsonNode.Parse throws if the body is
        // not JSON, for example an HTML error page.
        using var response = await host.Client.PostAsync(Shopper.Page + action, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))));
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    // posts the checkout page's own form with the given fields changed
    public static async Task<HttpResponseMessage> PlaceOrderAsync(this HostFixture host, params (string Name, string Value)[] fields)
    {
        // The form is read from the live page, so its hidden fields are posted back unchanged
        // unless named in fields.
        var form = await host.GetFormAsync(Page);
        foreach (var (name, value) in fields)
            HostFixture.Set(form, name, value);
        return await host.PostFormAsync(Page, form);
    }

    // the order the completed-page redirect names
    public static Task<Order> PlacedOrderAsync(this HostFixture host, HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("/checkout/completed/", response.Headers.Location.OriginalString);
        // The order id is the last path segment; int.Parse throws if it is not a number.
        return host.InScopeAsync(sp => sp.GetRequiredService<IOrderService>().GetOrderByIdAsync(int.Parse(response.Headers.Location.OriginalString.Split('/').Last())));
    }
}

/// <summary>
/// Shares the host, its database and the client's cookies with the other tests of the collection.
/// </summary>
[Collection(HostCollection.Name)]
public class CheckoutPageTests(HostFixture host)
{
    [Fact] // job 17: the cart page goes to the checkout; the host's payment step too when SkipShoppingCartPage
    public async Task Filter_SendsCartAndPaymentInfoToCheckout()
    {
        await host.ReadyAsync();
        var cart = await host.Client.GetAsync("cart/");
        // With the plug-in enabled the host's cart page redirects to the checkout.
        Assert.Equal(Shopper.PageUrl, cart.Headers.Location?.OriginalString);
        // While SkipShoppingCartPage is false, the host's payment step is still served.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("Checkout/PaymentInfo")).StatusCode);

        await host.ReadyAsync(s => s.SkipShoppingCartPage = true);
        // Turning SkipShoppingCartPage on makes the payment step redirect to the checkout too.
        Assert.Equal(Shopper.PageUrl, (await host.Client.GetAsync("Checkout/PaymentInfo")).Headers.Location?.OriginalString);
    }

    [Fact] // job 19: the page from settings and services
    public async Task Page_ShowsStoreContactAddressesShippingPaymentAndPayPalFields()
    {
        // A topic is inserted so the footer list holds one existing and one missing system name.
        await host.InScopeAsync(sp => sp.GetRequiredService<IRepository<Topic>>().InsertAsync(new Topic { SystemName = "privacyinfo", Title = "Privacy notice" }));
        await host.ReadyAsync(s => (s.LogoMode, s.LogoText, s.FooterTopicSystemNames, s.ShowNewsletterSignup, s.AllowToSelectTheEmail)
            = (PayPalFastlaneCheckoutLogoMode.Text, "Ada's shop", "privacyinfo,missing", true, true));

        var response = await host.Client.GetAsync(Shopper.Page);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("<strong>Ada&#x27;s shop</strong>", html);
        Assert.Contains("<a href=\"/t/privacyinfo\">Privacy notice</a>", html);
        // The shopper's account email is offered as an option with an empty label.
        Assert.Contains("<option value=\"admin@example.com\"></option>", html);
        Assert.Contains("name=\"SubscribeNewsletter\"", html);
        // The primary form is filled from the shopper's own address.
        Assert.Contains("name=\"PrimaryAddress.FirstName\" value=\"Ada\"", html);
        // The first shipping option is preselected.
        Assert.Contains("value=\"Ground___Shipping.FlatRate\" checked=\"checked\"", html);
        // A payment choice's value is the plug-in's system name and the funding source joined by
        // "|".
        foreach (var method in new[] { "PayPal Card Payment", "value=\"Misc.PayPalFastlaneCheckout|paypal\"", "value=\"Misc.PayPalFastlaneCheckout|venmo\"", "Pay Later" })
            Assert.Contains(method, html);
        // the card brand logos, served from the plug-in's folder
        var logos = Regex.Matches(html, "<img src=\"(/Plugins/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        // One image per entry of CardBrandLogos; the regex counts only images served from under
        // /Plugins/.
        Assert.Equal(PayPalFastlaneCheckoutDefaults.CardBrandLogos.Length, logos.Count);
        foreach (var logo in logos)
            Assert.Equal("image/png", (await host.Client.GetAsync(logo)).Content.Headers.ContentType?.MediaType);
        // Fastlane: a client token from the PayPal stand-in and the SDK URL built from the settings
        Assert.Matches("<script src=\"https://www.paypal.com/sdk/js\\?client-id=checkout-client&amp;components=buttons,funding-eligibility,fastlane,messages[^\"]*\" data-sdk-client-token=\"CT-", html);
        // the payment box's fields, each once
        foreach (var field in new[] { PayPalFastlaneDefaults.PaymentTokenFormField, PayPalFastlaneDefaults.PaypalOrderIdFormField, PayPalFastlaneDefaults.FundingSourceFormField })
            Assert.Single(await host.GetFormAsync(Shopper.Page), f => f.Key == field);
    }

    [Fact] // job 19, contact emails: every past order's email is offered, the newest one preferred
    public async Task ContactEmails_OfferEveryPastOrdersEmail()
    {
        var emails = await host.InScopeAsync(async sp =>
        {
            // A new customer whose account email differs from every order's email.
            var customer = new Customer { Email = "account@example.com" };
            await sp.GetRequiredService<IRepository<Customer>>().InsertAsync(customer);
            foreach (var (email, days) in new[] { ("older@example.com", 2), ("newer@example.com", 1) })
            {
                var address = new Address { Email = email };
                await sp.GetRequiredService<IRepository<Address>>().InsertAsync(address);
                // An order's email is taken from its billing address; the older order is two days
                // old, the newer one day.
                await sp.GetRequiredService<IRepository<Order>>().InsertAsync(new Order { CustomerId = customer.Id, BillingAddressId = address.Id, CreatedOnUtc = DateTime.UtcNow.AddDays(-days) });
            }
            return await sp.GetRequiredService<IContactEmailService>().GetContactEmailsAsync(customer, null);
        });
        // The newest order's email is preferred.
        Assert.Equal("newer@example.com", emails.Preferred);
        // All is newest first and holds only the order emails, not the account email, since the
        // sequence must match exactly.
        Assert.Equal(new[] { "newer@example.com", "older@example.com" }, emails.All);
    }

    [Fact] // branch: plug-in disabled
    public async Task Disabled_PagesGoToTheCart_AjaxIsNotFound()
    {
        await host.ReadyAsync(s => s.Enable = false);
        // GET and POST of the page both redirect to the cart while disabled.
        Assert.Equal(Shopper.CartUrl, (await host.Client.GetAsync(Shopper.Page)).Headers.Location?.OriginalString);
        Assert.Equal(Shopper.CartUrl, (await host.Client.PostAsync(Shopper.Page, new FormUrlEncodedContent([]))).Headers.Location?.OriginalString);
        // The AJAX actions answer 404 instead of redirecting.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync(Shopper.Page + "createpaypalorder", new FormUrlEncodedContent([]))).StatusCode);
        // The cart filter no longer redirects either.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("cart/")).StatusCode);
    }

    [Fact] // branch: empty cart
    public async Task EmptyCart_ShowsTheWarning_AndPlacesNothing()
    {
        await host.ReadyAsync();
        // ShopperAsync needs a result, so the lambda returns 0; the cart is cleared for store id
        // 1.
        await host.ShopperAsync(async (sp, c) => { await sp.GetRequiredService<IShoppingCartService>().ClearShoppingCartAsync(c, 1); return 0; });

        var html = await host.Client.GetStringAsync(Shopper.Page);
        Assert.Contains("<li>Your shopping cart is empty.</li>", html);
        // No form is rendered, so nothing can be posted from the page.
        Assert.DoesNotContain("<form", html);
        // Posting the page directly also shows the warning instead of placing an order.
        Assert.Contains("<li>Your shopping cart is empty.</li>", await (await host.Client.PostAsync(Shopper.Page, new FormUrlEncodedContent([]))).Content.ReadAsStringAsync());
        // The PayPal order action refuses with a JSON error holding the same text.
        Assert.Equal("Your shopping cart is empty.", (await host.PostAsync("createpaypalorder", ("fundingSource", "paypal")))["error"]?.GetValue<string>());
    }

    [Fact] // job 25: show cart shows the host's cart once; the next cart request goes to the checkout again
    public async Task ShowCart_ShowsTheCartOnce()
    {
        await host.ReadyAsync();
        // showcart redirects to the host's cart.
        Assert.Equal(Shopper.CartUrl, (await host.Client.GetAsync(Shopper.Page + "showcart")).Headers.Location?.OriginalString);
        var cart = await host.Client.GetAsync("cart/");
        // The next cart request is served instead of redirected.
        Assert.Equal(HttpStatusCode.OK, cart.StatusCode);
        Assert.Contains("Stand-in T-shirt", await cart.Content.ReadAsStringAsync());
        // The request after that is redirected to the checkout again, so the bypass lasts one
        // request.
        Assert.Equal(Shopper.PageUrl, (await host.Client.GetAsync("cart/")).Headers.Location?.OriginalString);
    }
}
