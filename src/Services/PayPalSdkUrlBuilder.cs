/*
 * Builds the PayPal JavaScript SDK script URL from plugin settings and reports which funding
 * sources are switched on. Build chooses SDK components, sorts funding sources into enable and
 * disable lists, and escapes each query value. The other helpers read the same Enable flags.
 * GetEnabledFundingSources runs each entry of the defaults list through IsFundingSourceEnabled.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

public static class PayPalSdkUrlBuilder
{
    public static string Build(PayPalFastlaneCheckoutSettings settings, string currencyCode, bool includeFastlane)
    {
        const string paypalSdkBaseUrl = "https://www.paypal.com/sdk/js";
        // Buttons and funding eligibility are always loaded; the other components depend on the
        // flags below.
        var components = new List<string> { "buttons", "funding-eligibility" };

        if (includeFastlane)
        {
            components.Add("fastlane");
        }

        // Messages need both Pay Later and its messaging switch turned on.
        if (settings.EnablePayLater && settings.ShowPayLaterMessages)
        {
            components.Add("messages");
        }

        if (settings.EnableApplePay)
        {
            components.Add("applepay");
        }

        if (settings.EnableGooglePay)
        {
            components.Add("googlepay");
        }

        var enableList = new List<string>();
        // Card funding is always disabled; Venmo, Pay Later and credit each land in exactly one of
        // the two lists.
        var disableList = new List<string> { PayPalFastlaneDefaults.FundingCard };

        (settings.EnableVenmo ? enableList : disableList).Add(PayPalFastlaneDefaults.FundingVenmo);

        // Pay Later and credit move together. For example, Venmo on and Pay Later off gives
        // enable-funding with Venmo only, and disable-funding with card, Pay Later and credit.
        if (settings.EnablePayLater)
        {
            enableList.Add(PayPalFastlaneDefaults.FundingPayLater);
            enableList.Add(PayPalFastlaneDefaults.FundingCredit);
        }
        else
        {
            disableList.Add(PayPalFastlaneDefaults.FundingPayLater);
            disableList.Add(PayPalFastlaneDefaults.FundingCredit);
        }

        // Any mode other than AuthorizeAndCapture asks the SDK for authorize intent; a null client
        // id is sent as an empty value.
        var query = new Dictionary<string, string?>
        {
            ["client-id"] = settings.ClientId ?? string.Empty,
            ["components"] = string.Join(',', components),
            ["intent"] = settings.TransactMode == TransactMode.AuthorizeAndCapture ? "capture" : "authorize"
        };

        // A blank currency leaves the parameter out entirely.
        if (!string.IsNullOrWhiteSpace(currencyCode))
        {
            query["currency"] = currencyCode.ToUpperInvariant();
        }

        if (enableList.Any())
        {
            query["enable-funding"] = string.Join(',', enableList);
        }

        if (disableList.Any())
        {
            query["disable-funding"] = string.Join(',', disableList);
        }

        if (settings.UseSandbox)
        {
            query["debug"] = "true";
        }

        // Values are percent-escaped, then %2C is turned back into a comma so the comma-joined
        // lists stay literal.
        var queryString = string.Join(
            '&',
            query
                .Select(pair => $"{pair.Key}={Uri.EscapeDataString(pair.Value ?? string.Empty).Replace("%2C", ",")}"));

        return $"{paypalSdkBaseUrl}?{queryString}";
    }

    public static bool AnyButtonEnabled(PayPalFastlaneCheckoutSettings settings)
    {
        return settings.EnablePayPalButton
            || settings.EnableVenmo
            || settings.EnablePayLater
            || settings.EnableApplePay
            || settings.EnableGooglePay;
    }

    public static bool IsFundingSourceEnabled(PayPalFastlaneCheckoutSettings settings, string fundingSource)
    {
        // The input is lower-cased before matching; null becomes empty and, like any unlisted
        // value, yields false.
        return (fundingSource ?? string.Empty).ToLowerInvariant() switch
        {
            PayPalFastlaneDefaults.FundingPayPal => settings.EnablePayPalButton,
            PayPalFastlaneDefaults.FundingVenmo => settings.EnableVenmo,
            PayPalFastlaneDefaults.FundingPayLater => settings.EnablePayLater,
            PayPalFastlaneDefaults.FundingApplePay => settings.EnableApplePay,
            PayPalFastlaneDefaults.FundingGooglePay => settings.EnableGooglePay,
            _ => false
        };
    }

    public static IList<string> GetEnabledFundingSources(PayPalFastlaneCheckoutSettings settings)
    {
        // Keeps the order of the defaults list, dropping sources whose flag is off.
        return PayPalFastlaneDefaults.FundingSources
            .Where(f => IsFundingSourceEnabled(settings, f))
            .ToList();
    }
}
