/*
 * Checks, through the plug-in's own static helpers, the formatting and validation rules that
 * payment handling depends on. These cover amount rounding per currency, PayPal order id checks,
 * AVS and CVV text, payment-source descriptions, the PayPal JS SDK URL built from settings, and
 * the stored payment-method value format. Each test calls the helpers directly with literal
 * inputs, so no state is shared between tests.
 */
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Xunit;

namespace PayPalFastlaneCheckout.Tests;

/// <summary>
/// The rules the payment jobs rest on, through the plug-in's own helpers
/// </summary>
public class PaymentRulesTests
{
    [Theory]
    [InlineData("USD", "1234.57")]
    [InlineData("jpy", "1235")]
    public void Amounts_are_formatted_per_currency(string currency, string expected)
    {
        // Both the API client and the service must agree: 1234.567 rounds to two decimals for USD,
        // but to a whole number for JPY, and a lowercase currency code still selects the
        // zero-decimal rule.
        Assert.Equal(expected, PayPalFastlaneApiClient.FormatAmount(1234.567m, currency));
        Assert.Equal(expected, PayPalService.PrepareMoney(1234.567m, currency).Value);
    }

    [Fact]
    public void Only_well_formed_PayPal_order_ids_are_accepted()
    {
        // Only uppercase letters and digits pass; a lowercase copy of the same id, a
        // slash-separated path and an empty string are all rejected.
        Assert.True(PayPalFastlaneApiClient.IsValidOrderId("5O190127TN364715T"));
        Assert.False(PayPalFastlaneApiClient.IsValidOrderId("5o190127tn364715t"));
        Assert.False(PayPalFastlaneApiClient.IsValidOrderId("../../v1/oauth2/t"));
        Assert.False(PayPalFastlaneApiClient.IsValidOrderId(""));
    }

    [Fact]
    public void Avs_and_cvv_codes_get_their_descriptions()
    {
        // Surrounding spaces are trimmed before lookup, and the same code "A" gets a different
        // description for MASTERCARD than for VISA.
        Assert.Equal("A - Address matches, postal code does not", PaymentDetailsHelper.FormatAvs(" A ", "MASTERCARD"));
        Assert.Equal("A - Address", PaymentDetailsHelper.FormatAvs("A", "VISA"));
        // An unknown code comes back bare, while a blank code gives null.
        Assert.Equal("Q", PaymentDetailsHelper.FormatAvs("Q", "VISA"));
        Assert.Null(PaymentDetailsHelper.FormatAvs(" ", "VISA"));
        Assert.Equal("M - CVV, match", PaymentDetailsHelper.FormatCvv("M"));
    }

    [Fact]
    public void Paid_with_and_payer_account_describe_the_payment_source()
    {
        var card = new PaymentSourceResponse { Card = new CardResponse { Brand = "AMEX", LastDigits = "0005", Type = "CREDIT" } };
        // The card brand AMEX is spelled out and the type is described, while a card source has no
        // payer account text.
        Assert.Equal("Credit or Debit card · American Express ending in 0005 (Credit card)", PaymentDetailsHelper.FormatPaidWith(card, null));
        Assert.Null(PaymentDetailsHelper.FormatPayerAccount(card));

        var paypal = new PaymentSourceResponse { PayPal = new PayPalWalletResponse { EmailAddress = "buyer@example.com", AccountId = "QYR5Z8XDVJNXQ", AccountStatus = "VERIFIED" } };
        // For a PayPal wallet source, the funding value passed in decides the label, so pay-later
        // and plain PayPal read differently.
        Assert.Equal("PayPal Pay Monthly", PaymentDetailsHelper.FormatPaidWith(paypal, PayPalFastlaneDefaults.FundingPayLater));
        Assert.Equal("PayPal", PaymentDetailsHelper.FormatPaidWith(paypal, PayPalFastlaneDefaults.FundingPayPal));
        Assert.Equal("buyer@example.com (PayPal account, ID QYR5Z8XDVJNXQ, VERIFIED)", PaymentDetailsHelper.FormatPayerAccount(paypal));

        var venmo = new PaymentSourceResponse { Venmo = new VenmoWalletResponse { UserName = "jane" } };
        Assert.Equal("@jane (Venmo account)", PaymentDetailsHelper.FormatPayerAccount(venmo));
    }

    [Fact]
    public void Sdk_url_follows_the_settings()
    {
        var settings = new PayPalFastlaneCheckoutSettings
        {
            ClientId = "client id",
            UseSandbox = true,
            TransactMode = TransactMode.AuthorizeAndCapture,
            EnableVenmo = false,
            EnablePayLater = true,
            ShowPayLaterMessages = true,
            EnablePayPalButton = true
        };

        var url = new Uri(PayPalSdkUrlBuilder.Build(settings, "eur", includeFastlane: true));
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(url.Query);

        Assert.Equal("https://www.paypal.com/sdk/js", url.GetLeftPart(UriPartial.Path));
        Assert.Equal("client id", query["client-id"]);
        Assert.Equal("buttons,funding-eligibility,fastlane,messages", query["components"]);
        Assert.Equal("capture", query["intent"]);
        Assert.Equal("EUR", query["currency"]);
        // With Venmo off and pay-later on, paylater and credit are enabled, while card and venmo
        // are disabled.
        Assert.Equal("paylater,credit", query["enable-funding"]);
        Assert.Equal("card,venmo", query["disable-funding"]);
        Assert.Equal("true", query["debug"]);

        // Switching the transaction mode to authorize changes the intent, even with no currency
        // and Fastlane left out.
        settings.TransactMode = TransactMode.Authorize;
        Assert.Contains("intent=authorize", PayPalSdkUrlBuilder.Build(settings, null, false));
        Assert.Equal(new[] { "paypal", "paylater" }, PayPalSdkUrlBuilder.GetEnabledFundingSources(settings).ToArray());
        Assert.False(PayPalSdkUrlBuilder.IsFundingSourceEnabled(settings, "VENMO"));
    }

    [Fact]
    public void Payment_method_values_split_and_join()
    {
        // The source after the bar is trimmed and lowercased, and a value with no bar yields an
        // empty source.
        Assert.Equal(("Payments.X", "venmo"), PaymentMethodValueHelper.Split("Payments.X| Venmo"));
        Assert.Equal(("Payments.X", ""), PaymentMethodValueHelper.Split("Payments.X"));
        Assert.Equal("Payments.X|paylater", PaymentMethodValueHelper.Join("Payments.X", "paylater"));
        // Joining with an empty source leaves out the separator, so the value round-trips through
        // Split.
        Assert.Equal("Payments.X", PaymentMethodValueHelper.Join("Payments.X", ""));
        Assert.True(PaymentMethodValueHelper.IsKnownFundingSource("ApplePay"));
        Assert.False(PaymentMethodValueHelper.IsKnownFundingSource("card"));
    }
}
