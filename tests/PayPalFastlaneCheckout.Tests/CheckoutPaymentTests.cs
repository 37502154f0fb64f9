/*
 * Drives the checkout's payment step through the shared host's browser client, then reads what the
 * store saved. Each test first calls host.ReadyAsync, sometimes changing a setting, then posts to
 * the plug-in's checkout actions or places an order. It then checks the JSON or page returned, the
 * customer attributes and the order. Orders are placed with one of the two payment fields filled:
 * a card token or an approved PayPal button order id, with the other field posted empty.
 */
using System.Net;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Xunit;
using static MelveVo.Plugin.Misc.PayPalFastlaneCheckout.PayPalFastlaneDefaults;

namespace PayPalFastlaneCheckout.Tests;

/// <summary>
/// The collection shares one HostFixture across its test classes, so customers, attributes and
/// orders carry over from test to test. That is why the refusal test compares order counts taken
/// before and after.
/// </summary>
[Collection(HostCollection.Name)]
public class CheckoutPaymentTests(HostFixture host)
{
    const string Card = Shopper.SystemName;

    /// <summary>
    /// Counts the orders the store finds in a fresh scope. The refusal test calls it before and
    /// after placing, to show that no order was written.
    /// </summary>
    Task<int> OrderCountAsync() => host.InScopeAsync(async sp => (await sp.GetRequiredService<IOrderService>().SearchOrdersAsync()).Count);

    /// <summary>
    /// Builds the card-token form field with a value made from a new GUID, so no two placements
    /// post the same token.
    /// </summary>
    static (string, string) Token() => (PaymentTokenFormField, "tok-" + Guid.NewGuid().ToString("N"));

    [Fact] // job 22: the chosen method and funding source are saved; the payment info box is the method's view component
    public async Task PaymentMethod_IsSaved_AndItsInfoRendered()
    {
        await host.ReadyAsync();
        // The posted value joins the method's system name and a funding source with "|". The
        // answer echoes it in "selected" and reports that the method needs a payment info box.
        var chosen = await host.PostAsync("ajaxpaymentmethod", ("paymentmethod", Card + "|venmo"));
        Assert.Equal($"{Card}|venmo|True", $"{chosen["selected"]}|{chosen["paymentInfoRequired"]}", ignoreCase: true);
        // Both choices are kept as customer attributes: the system name alone under the
        // selected-method attribute, and the funding source under SelectedFundingSource.
        Assert.Equal((Card, FundingVenmo), (await host.AttributeAsync(NopCustomerDefaults.SelectedPaymentMethodAttribute), await host.AttributeAsync(SelectedFundingSource)));

        // the component's view path is built from PluginLog.Folder (""): "/Views/PaymentInfo.cshtml", which is not there
        var info = await host.Client.GetAsync(Shopper.Page + "ajaxpaymentinfo");
        Assert.Equal(HttpStatusCode.InternalServerError, info.StatusCode);
        Assert.Contains("Components/PayPalFastlanePaymentInfo//Views/PaymentInfo.cshtml' was not found", await info.Content.ReadAsStringAsync());

        // An unknown system name and a funding source the method does not offer (applepay) both
        // get this same error text.
        foreach (var refused in new[] { "Payments.Unknown", Card + "|applepay" })
            Assert.Equal("Please choose one of the payment methods offered.", (await host.PostAsync("ajaxpaymentmethod", ("paymentmethod", refused)))["error"]?.GetValue<string>());
    }

    [Fact] // job 23: a PayPal order for a button, kept as the one the payment method trusts
    public async Task PayPalButtonOrder_IsCreatedAndStoredForTheCustomer()
    {
        await host.ReadyAsync();
        // The funding source is posted as "PayPal" here and as "paypal" in the placing test below,
        // and both calls return an order id.
        var id = (await host.PostAsync("createpaypalorder", ("fundingSource", "PayPal")))["orderId"]!.GetValue<string>();
        // The order id is 17 upper-case letters or digits.
        Assert.Matches("^[A-Z0-9]{17}$", id);
        // The new id is stored as CreatedPayPalOrderId. The refusal test at the end relies on
        // this: an id not stored there is rejected when the order is placed.
        Assert.Equal((id, FundingPayPal), (await host.AttributeAsync(CreatedPayPalOrderId), await host.AttributeAsync(SelectedFundingSource)));
        Assert.Equal("This PayPal payment option is not available.", (await host.PostAsync("createpaypalorder", ("fundingSource", "applepay")))["error"]?.GetValue<string>());
    }

    [Fact] // job 24: place the order with a Fastlane card token (and the newsletter signup asked for)
    public async Task PlaceOrder_WithCardToken()
    {
        // The newsletter setting is switched on before the order, so the SubscribeNewsletter field
        // is posted along with the contact email.
        await host.ReadyAsync(s => s.ShowNewsletterSignup = true);
        var order = await host.PlacedOrderAsync(await host.PlaceOrderAsync(("ContactEmail", "ada@example.com"), ("SubscribeNewsletter", "true"),
            ("Paymentmethod", Card), Token(), (PaypalOrderIdFormField, "")));
        // A captured card payment leaves the order Paid with a capture transaction id, and the
        // contact email is kept as a customer attribute.
        Assert.Equal((Card, PaymentStatus.Paid), (order.PaymentMethodSystemName, order.PaymentStatus));
        Assert.NotNull(order.CaptureTransactionId);
        Assert.Equal("ada@example.com", await host.AttributeAsync(ContactEmail));
        Assert.True((await host.InScopeAsync(sp => sp.GetRequiredService<INewsLetterSubscriptionService>().GetNewsLetterSubscriptionByEmailAndStoreIdAsync("ada@example.com", 1))).Active);
    }

    [Fact] // job 24: place the order with an approved PayPal button order
    public async Task PlaceOrder_WithApprovedButtonOrder()
    {
        await host.ReadyAsync();
        var id = (await host.PostAsync("createpaypalorder", ("fundingSource", "paypal")))["orderId"]!.GetValue<string>();
        // Approval through the PayPal server's own route plays the buyer's part. It must answer
        // 200 before the id can pay for an order.
        Assert.Equal(200, (await host.ApproveAsync(id))["_status"]!.GetValue<int>());

        // The method value carries the "|paypal" funding source and the token field is empty, so
        // payment rests on the approved order alone. Its id ends up in the order's custom values.
        var order = await host.PlacedOrderAsync(await host.PlaceOrderAsync(("Paymentmethod", Card + "|paypal"), (PaypalOrderIdFormField, id), (PaymentTokenFormField, "")));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Contains(id, order.CustomValuesXml);
    }

    [Fact] // job 18: after the order the customer's duplicate and empty addresses are gone
    public async Task OrderPlaced_RemovesDuplicateAndEmptyAddresses()
    {
        await host.ReadyAsync();
        // Sets address 1 as both billing and shipping address, then gives the customer a copy of
        // it, field by field, and a blank address. It returns the two new ids.
        var (copy, empty) = await host.ShopperAsync(async (sp, c) =>
        {
            var customers = sp.GetRequiredService<ICustomerService>();
            var seeded = await sp.GetRequiredService<IAddressService>().GetAddressByIdAsync(1);
            (c.BillingAddressId, c.ShippingAddressId) = (1, 1);
            await customers.UpdateCustomerAsync(c);
            var (duplicate, blank) = (new Address { FirstName = seeded.FirstName, LastName = seeded.LastName, Email = seeded.Email, CountryId = seeded.CountryId,
                StateProvinceId = seeded.StateProvinceId, City = seeded.City, Address1 = seeded.Address1, ZipPostalCode = seeded.ZipPostalCode, PhoneNumber = seeded.PhoneNumber }, new Address());
            await customers.InsertCustomerAddressAsync(c, duplicate);
            await customers.InsertCustomerAddressAsync(c, blank);
            return (duplicate.Id, blank.Id);
        });

        // A plain card-token order; the address checks come after it.
        await host.PlacedOrderAsync(await host.PlaceOrderAsync(("Paymentmethod", Card), Token(), (PaypalOrderIdFormField, "")));
        var left = await host.ShopperAsync(async (sp, c) => (await sp.GetRequiredService<ICustomerService>().GetAddressesByCustomerIdAsync(c.Id)).Select(a => a.Id).ToList());
        // The seeded address in use stays, while the copy and the blank one are removed.
        Assert.Contains(1, left);
        Assert.DoesNotContain(copy, left);
        Assert.DoesNotContain(empty, left);
    }

    [Fact] // branch: a payment form the method refuses (an untrusted PayPal order id) gives the page again with its warning
    public async Task PlaceOrder_IsRefused_WithTheWarning()
    {
        await host.ReadyAsync();
        // Counted first, so the refused placement can be shown to add no order.
        var orders = await OrderCountAsync();
        // A 17-character id that createpaypalorder never stored for this customer.
        var page = await host.PlaceOrderAsync(("Paymentmethod", Card), (PaypalOrderIdFormField, "5O190127TN364715T"), (PaymentTokenFormField, ""));
        // The refusal comes back as a 200 page with the warning in a list item, not as a redirect.
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("<li>The PayPal order does not belong to this checkout. Please start the payment again.</li>", await page.Content.ReadAsStringAsync());
        Assert.Equal(orders, await OrderCountAsync());
    }
}
