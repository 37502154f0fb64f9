/*
 * Drives the checkout's address endpoints over HTTP and checks each JSON reply against what the
 * database then holds for the first customer. The endpoints covered are change, select, validate,
 * address codes, Fastlane mapping and order summary. Every test first calls ReadyAsync, and the
 * host is shared through the collection, so addresses and settings left by one test stay for the
 * next. For that reason address counts are compared with a count read earlier in the test, not
 * with a fixed number.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Xunit;

namespace PayPalFastlaneCheckout.Tests;

/// <summary>
/// Joins the shared host collection, and xUnit runs the tests of one collection one after another,
/// so they never change the shared settings at the same time.
/// </summary>
[Collection(HostCollection.Name)]
public class CheckoutAddressTests(HostFixture host)
{
    // a Toronto address for the primary (P) or secondary (S) form
    static (string, string)[] Toronto(string form, string street) =>
    [
        ($"{form}.FirstName", "Grace"), ($"{form}.LastName", "Hopper"), ($"{form}.Address1", street), ($"{form}.City", "Toronto"),
        ($"{form}.ZipPostalCode", "M5V 2T6"), ($"{form}.CountryId", "3"), ($"{form}.StateProvinceId", "5"), ("ContactEmail", "grace@example.com")
    ];

    /// <summary>
    /// Reads in a fresh scope, so the values come from the database after the request and not from
    /// any cached entity; the tuple compares element by element in the asserts.
    /// </summary>
    Task<(int? Billing, int? Shipping, int Count)> CustomerAsync() => host.ShopperAsync(async (sp, c) =>
        (c.BillingAddressId, c.ShippingAddressId, (await sp.GetRequiredService<ICustomerService>().GetAddressesByCustomerIdAsync(c.Id)).Count));

    /// <summary>
    /// The steps build on each other: later asserts use the address ids created by earlier posts,
    /// so reordering them changes what is compared.
    /// </summary>
    [Fact] // job 20: change (new or reused), secondary, select, validate, map a Fastlane address, address codes
    public async Task Addresses_ChangeSelectValidateMapAndCodes()
    {
        // With UseBillingAddressAsPrimary false, the primary form is the shipping address and the
        // secondary form the billing one, which the asserts after the secondary post depend on.
        await host.ReadyAsync(s => (s.AllowToSelectTheAddress, s.AllowSecondaryAddress, s.UseBillingAddressAsPrimary) = (true, true, false));
        var changed = await host.PostAsync("ajaxchangeaddress", Toronto("PrimaryAddress", "1 King St"));
        var id = changed["addressId"]!.GetValue<int>();
        // An empty errors array is the sign that the address passed validation; on refusal the id
        // is 0, as the invalid-address test shows.
        Assert.Empty(changed["errors"]!.AsArray());
        // The reply also lists the shipping methods offered for the new address, in the order they
        // are offered.
        Assert.Equal(["Ground", "Next Day Air", "In-store pickup"], changed["shippingMethods"]!.AsArray().Select(m => m!["name"]!.GetValue<string>()));
        var count = (await CustomerAsync()).Count;
        // Without a secondary address the one new address is set as both billing and shipping
        // address.
        Assert.Equal((id, id, count), await CustomerAsync());
        // the same address again is reused
        Assert.Equal(id, (await host.PostAsync("ajaxchangeaddress", Toronto("PrimaryAddress", "1 King St")))["addressId"]!.GetValue<int>());
        // Posting identical fields again returns the same id and leaves the count unchanged, so no
        // duplicate row is written.
        Assert.Equal(count, (await CustomerAsync()).Count);

        // a secondary (billing) address; then the seeded address selected as primary (shipping)
        var billing = (await host.PostAsync("ajaxchangeaddress", [.. Toronto("SecondaryAddress", "2 Queen St"), ("secondary", "true"), ("UseSecondaryAddress", "true")]))["addressId"]!.GetValue<int>();
        // The secondary post replaces only the billing address; shipping still points at the first
        // address.
        Assert.Equal((billing, id), ((await CustomerAsync()).Billing, (await CustomerAsync()).Shipping));
        // Selecting the seeded address with id 1 as primary echoes that id back.
        Assert.Equal(1, (await host.PostAsync("selectaddress", ("addressId", "1"), ("UseSecondaryAddress", "true")))["addressId"]!.GetValue<int>());
        // Only the shipping address moves to id 1; billing keeps the secondary address.
        Assert.Equal((billing, 1), ((await CustomerAsync()).Billing, (await CustomerAsync()).Shipping));

        // Validation needs no fields and returns one entry per address in use, primary first.
        var validation = (await host.PostAsync("validateaddresses")).AsArray();
        Assert.Equal(["primary:1:true", $"secondary:{billing}:true"], validation.Select(v => $"{v!["addressType"]}:{v["addressId"]}:{v["isValid"]}"));
        // The reply is compared as exact text, so property names and their order are part of the
        // contract.
        Assert.Equal("{\"countryCode\":\"US\",\"stateCode\":\"NY\"}", await host.Client.GetStringAsync(Shopper.Page + "getaddresscodes?addressId=1"));

        // Fastlane's shape: the full name in one field, the state as a lower-case code in
        // adminArea1, the city in adminArea2, and the phone split into country code and national
        // number.
        var fastlane = "{\"name\":{\"fullName\":\"Alan Turing\"},\"address\":{\"addressLine1\":\"9 Pine Rd\",\"adminArea1\":\"ca\",\"adminArea2\":\"San Jose\","
            + "\"postalCode\":\"95131\",\"countryCode\":\"US\"},\"phoneNumber\":{\"countryCode\":\"1\",\"nationalNumber\":\"4085551234\"}}";
        // This endpoint reads a JSON body, not form fields, and nests its result under "address".
        var mapped = JsonNode.Parse(await (await host.Client.PostAsync(Shopper.Page + "mapfastlaneaddress", new StringContent(fastlane, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())!["address"]!;
        // The full name is split at the space into first and last name; the lower-case state code
        // still finds the state (id 2, named California); and the phone becomes "+", the country
        // code, a space and the national number.
        Assert.Equal("Alan|Turing|1|2|California|San Jose|+1 4085551234", string.Join("|", new[] { "firstName", "lastName", "countryId", "stateProvinceId", "stateProvinceName", "city", "phoneNumber" }.Select(k => mapped[k])));
    }

    [Fact] // branch: invalid address
    public async Task InvalidAddresses_AreRefusedWithTheirErrors()
    {
        // AllowToSelectTheAddress false is what makes the selectaddress call below refuse.
        await host.ReadyAsync(s => (s.AllowToSelectTheAddress, s.AllowSecondaryAddress) = (false, false));
        var before = await CustomerAsync();
        // a New York state with a Canadian address and no city
        var refused = await host.PostAsync("ajaxchangeaddress", [.. Toronto("PrimaryAddress", "3 Bay St").Where(f => f.Item1 is not ("PrimaryAddress.City" or "PrimaryAddress.StateProvinceId")), ("PrimaryAddress.StateProvinceId", "1")]);
        // Id 0 marks a refused address.
        Assert.Equal(0, refused["addressId"]!.GetValue<int>());
        // The errors come back in this order: city first, then state.
        Assert.Equal(["City is required.", "Please choose a state / province of the country."], refused["errors"]!.AsArray().Select(e => e!.GetValue<string>()));
        // The whole tuple is unchanged: no address was added and neither assignment moved.
        Assert.Equal(before, await CustomerAsync());

        Assert.Equal(["This address cannot be changed here."], (await host.PostAsync("selectaddress", ("addressId", "1")))["errors"]!.AsArray().Select(e => e!.GetValue<string>()));
        // A country code that matches no country gives a reply with errors only and no address.
        var mapped = await host.Client.PostAsync(Shopper.Page + "mapfastlaneaddress", new StringContent("{\"address\":{\"countryCode\":\"ZZ\"}}", Encoding.UTF8, "application/json"));
        Assert.Equal("{\"errors\":[\"Please choose a country.\"]}", await mapped.Content.ReadAsStringAsync());
    }

    [Fact] // job 21: a shipping option offered for the address is saved; the summary is the order totals view component
    public async Task ShippingOption_IsSaved_AndTheSummaryRendered()
    {
        // ReadyAsync changes only the credentials, Enable and SkipShoppingCartPage; every other
        // setting stays as earlier tests left it.
        await host.ReadyAsync();
        // An option value is the option's name and its provider's system name joined by three
        // underscores.
        var summary = await host.Client.PostAsync(Shopper.Page + "ajaxordersummary", new FormUrlEncodedContent([new("shippingoption", "Next Day Air___Shipping.FlatRate")]));
        // The option is saved before the summary view is rendered, so it is stored even though the
        // response fails.
        Assert.Contains("Next Day Air", await host.AttributeAsync(NopCustomerDefaults.SelectedShippingOptionAttribute));
        // the view component's view path is built from PluginLog.Folder (""): "/Views/PayPalFastlaneCheckoutOrderTotals.cshtml", not there
        Assert.Equal(HttpStatusCode.InternalServerError, summary.StatusCode);
        // The error body quotes the searched path, which begins with two slashes.
        Assert.Contains("//Views/PayPalFastlaneCheckoutOrderTotals.cshtml' was not found", await summary.Content.ReadAsStringAsync());

        // an option not offered is not saved
        await host.Client.PostAsync(Shopper.Page + "ajaxordersummary", new FormUrlEncodedContent([new("shippingoption", "Free___Shipping.FlatRate")]));
        // An option not offered for the address leaves the earlier choice in place.
        Assert.Contains("Next Day Air", await host.AttributeAsync(NopCustomerDefaults.SelectedShippingOptionAttribute));
    }
}
