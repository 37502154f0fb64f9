/*
 * Turns a payment source response and processor result codes into short readable labels for
 * display. FormatAvs and FormatCvv trim a code, look it up in case-insensitive tables and join any
 * description through Combine. AVS lookups try a Mastercard-specific table first when the brand
 * matches, then the general table. FormatPaidWith and GetSourceName test wallet properties in a
 * fixed priority order. Card labels pass through FormatCardSummary, FormatCardBrand and
 * HumanizeBrand. Every member is static, and the only state they share is the read-only lookup
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;

public static class PaymentDetailsHelper
{
    /// <summary>
    /// Returns the bare code when no description was found: Combine("M", null) gives "M", while
    /// Combine("M", "CVV, match") gives "M - CVV, match". An empty description is treated like
    /// null.
    /// </summary>
    private static string Combine(string code, string description)
    {
        if (!string.IsNullOrEmpty(description))
        {
            return code + " - " + description;
        }
        return code;
    }
    /// <summary>
    /// General AVS table, used for every brand and as the fallback for Mastercard codes. The
    /// comparer makes lookups case-insensitive, so "y" finds "Y".
    /// </summary>
    private static readonly Dictionary<string, string> AvsCodeDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Address",
        ["B"] = "Non-US Address",
        ["C"] = "No Match",
        ["D"] = "Match with Address and Postal Code",
        ["E"] = "Invalid",
        ["F"] = "Address and Postal Code",
        ["G"] = "Global",
        ["I"] = "Not Verified",
        ["M"] = "Match of Postal Code and Customer Address",
        ["N"] = "No Match",
        ["P"] = "Not Applicable",
        ["R"] = "Retry Verification",
        ["S"] = "Service Not Supported",
        ["U"] = "Unavailable",
        ["W"] = "Match of Nine digit Zip Code only",
        ["X"] = "Match of Exact Nine-Digit Postal Code, Address & Name matches",
        ["Y"] = "Match of 5 digit Zip Code and Address",
        ["Z"] = "Match of 5 digit Zip Code only",
        ["Null"] = "No AVS response obtained",
        ["0"] = "All address information matched",
        ["1"] = "No address information matched",
        ["2"] = "Part of the address information matched",
        ["3"] = "Address information not provided",
        ["4"] = "Address not checked or no response"
    };
    /// <summary>
    /// Consulted only when the card brand is MASTERCARD, and its descriptions take precedence over
    /// the general table for the same letter.
    /// </summary>
    private static readonly Dictionary<string, string> MastercardAvsDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Address matches, postal code does not",
        ["E"] = "AVS error",
        ["F"] = "Address and postal code match",
        ["M"] = "Street address and postal code match for international transaction",
        ["N"] = "Neither address nor postal code matches",
        ["R"] = "Issuer system unavailable",
        ["U"] = "Issuer does not support AVS",
        ["W"] = "Street address and Nine-Digit postal code match for Domestic transaction",
        ["X"] = "Street address and Nine-Digit postal code match for Domestic transaction",
        ["Y"] = "Street address and five-digit postal code match for domestic transaction",
        ["Z"] = "Five-digit postal code matches, address does not or is not verified"
    };
    private static readonly Dictionary<string, string> CvvCodeDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["E"] = "CVV, error",
        ["I"] = "CVV, invalid or null",
        ["M"] = "CVV, match",
        ["N"] = "CVV, mismatch",
        ["P"] = "CVV, not processed",
        ["S"] = "Service Not Supported",
        ["U"] = "CVV, unavailable",
        ["X"] = "CVV, no response",
        ["All others"] = "CVV, error",
        ["0"] = "CVV, matched",
        ["1"] = "CVV, no match",
        ["2"] = "CVV, handling not implemented",
        ["3"] = "CVV, not present on card",
        ["4"] = "CVV, service not available"
    };
    /// <summary>
    /// Null or whitespace codes give null rather than a label. For example, code " A " with brand
    /// "mastercard" is trimmed to "A" and found in the Mastercard table, giving "A - Address
    /// matches, postal code does not". With brand "VISA" the same code gives "A - Address". A code
    /// found in neither table comes back on its own.
    /// </summary>
    public static string? FormatAvs(string? code, string? cardBrand)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        // Trimming comes before the lookup because the table keys carry no padding.
        code = code.Trim();
        string? description = null;

        if (string.Equals(cardBrand, "MASTERCARD", StringComparison.OrdinalIgnoreCase))
        {
            MastercardAvsDescriptions.TryGetValue(code, out description);
        }

        // Falls back to the general table for other brands and for Mastercard codes the Mastercard
        // table lacks, such as "B".
        if (description is null)
        {
            AvsCodeDescriptions.TryGetValue(code, out description);
        }
        return Combine(code, description);
    }
    /// <summary>
    /// Same shape as FormatAvs but without a brand: blank input gives null, otherwise the trimmed
    /// code plus any description.
    /// </summary>
    public static string? FormatCvv(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        code = code.Trim();
        CvvCodeDescriptions.TryGetValue(code, out var description);
        return Combine(code, description);
    }
    /// <summary>
    /// The first set wallet property in this order wins when several are set, and null comes back
    /// when none is set.
    /// </summary>
    public static string? GetSourceName(PaymentSourceResponse? paymentSource)
    {
        if (paymentSource is null)
        {
            return null;
        }
        if (paymentSource.Card is not null)
        {
            return "Credit or Debit card";
        }
        if (paymentSource.ApplePay is not null)
        {
            return "Apple Pay";
        }
        if (paymentSource.GooglePay is not null)
        {
            return "Google Pay";
        }
        if (paymentSource.Venmo is not null)
        {
            return "Venmo";
        }
        if (paymentSource.PayPal is not null)
        {
            return "PayPal";
        }
        return null;
    }
    /// <summary>
    /// Takes the brand from a direct card first, then from the card inside Apple Pay, then from
    /// Google Pay. Venmo and PayPal sources give null.
    /// </summary>
    public static string? GetCardBrand(PaymentSourceResponse? paymentSource)
    {
        return paymentSource?.Card?.Brand ?? paymentSource?.ApplePay?.Card?.Brand ?? paymentSource?.GooglePay?.Card?.Brand;
    }
    /// <summary>
    /// Lowercases the brand, turns underscores into spaces and title-cases it with the invariant
    /// culture, so "MASTER_CARD" becomes "Master Card".
    /// </summary>
    private static string? HumanizeBrand(string? brand)
    {
        if (string.IsNullOrWhiteSpace(brand))
        {
            return null;
        }
        TextInfo textInfo = CultureInfo.InvariantCulture.TextInfo;
        return textInfo.ToTitleCase(brand.Trim().Replace('_', ' ').ToLowerInvariant());
    }
    /// <summary>
    /// Matching on the trimmed upper-case brand maps both "amex" and " AMEX " to "American
    /// Express". A blank brand trims to "" and gives null. Unlisted brands fall through to
    /// HumanizeBrand, so "VISA" becomes "Visa".
    /// </summary>
    private static string? FormatCardBrand(string? brand)
    {
        return brand?.Trim().ToUpperInvariant() switch
        {
            null => null,
            "" => null,
            "AMEX" => "American Express",
            "DISCOVER" => "Discover",
            "JCB" => "JCB",
            "UNIONPAY" => "Union Pay",
            var _ => HumanizeBrand(brand),
        };
    }
    /// <summary>
    /// Builds "&lt;brand&gt; ending in &lt;digits&gt;" from whichever parts exist and returns null
    /// if neither exists, so a card type alone never yields a summary. For example, brand "VISA",
    /// last digits "1234" and type "CREDIT" give "Visa ending in 1234 (Credit card)". A type of
    /// "UNKNOWN", in any letter case, is left out.
    /// </summary>
    private static string? FormatCardSummary(CardResponse? card)
    {
        if (card is null)
        {
            return null;
        }
        List<string> parts = [];
        string? formattedBrand = FormatCardBrand(card.Brand);
        if (!string.IsNullOrEmpty(formattedBrand))
        {
            parts.Add(formattedBrand);
        }
        if (!string.IsNullOrWhiteSpace(card.LastDigits))
        {
            parts.Add("ending in " + card.LastDigits.Trim());
        }
        if (!parts.Any())
        {
            return null;
        }
        string summary = string.Join(' ', parts);
        if (!string.IsNullOrWhiteSpace(card.Type) && !card.Type.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            summary = summary + " (" + HumanizeBrand(card.Type) + " card)";
        }
        return summary;
    }

    /// <summary>
    /// Appends the card summary after a middle-dot separator. When there is no summary, such as a
    /// wallet without card data, the base label is returned unchanged.
    /// </summary>
    private static string? AppendCardSummary(string? baseLabel, CardResponse? card)
    {
        string? cardSummary = FormatCardSummary(card);
        if (!string.IsNullOrEmpty(cardSummary))
        {
            return baseLabel + " · " + cardSummary;
        }
        return baseLabel;
    }

    /// <summary>
    /// Uses the same priority order as GetSourceName but adds card details to card and wallet
    /// labels. For PayPal, a selected funding source equal to the Pay Later default, compared
    /// case-insensitively, gives "PayPal Pay Monthly".
    /// </summary>
    public static string? FormatPaidWith(PaymentSourceResponse? paymentSource, string? selectedFundingSource)
    {
        if (paymentSource is null)
        {
            return null;
        }
        if (paymentSource.Card != null)
        {
            return AppendCardSummary("Credit or Debit card", paymentSource.Card);
        }
        if (paymentSource.ApplePay != null)
        {
            return AppendCardSummary("Apple Pay", paymentSource.ApplePay.Card);
        }
        if (paymentSource.GooglePay != null)
        {
            return AppendCardSummary("Google Pay", paymentSource.GooglePay.Card);
        }
        if (paymentSource.Venmo != null)
        {
            return "Venmo";
        }
        if (paymentSource.PayPal is not null)
        {
            if (string.Equals(selectedFundingSource, PayPalFastlaneDefaults.FundingPayLater, StringComparison.OrdinalIgnoreCase))
            {
                return "PayPal Pay Monthly";
            }
            return "PayPal";
        }
        return null;
    }
    public static string? FormatPayerAccount(PaymentSourceResponse? paymentSource)
    {
        // Direct card payments have no payer account to describe, so they give null up front.
        if (paymentSource is null || paymentSource.Card is not null)
        {
            return null;
        }
        if (paymentSource.PayPal is not null)
        {
            PayPalWalletResponse paypal = paymentSource.PayPal;
            // The account ID and status are appended as comma-separated details; for example, ID
            // "X1" and status "VERIFIED" give "PayPal account, ID X1, VERIFIED", which is wrapped
            // in parentheses after the email when one exists.
            string accountDetails = "PayPal account";
            if (!string.IsNullOrWhiteSpace(paypal.AccountId))
            {
                accountDetails = accountDetails + ", ID " + paypal.AccountId.Trim();
            }
            if (!string.IsNullOrWhiteSpace(paypal.AccountStatus))
            {
                accountDetails = accountDetails + ", " + paypal.AccountStatus.Trim();
            }
            if (!string.IsNullOrWhiteSpace(paypal.EmailAddress))
            {
                return paypal.EmailAddress.Trim() + " (" + accountDetails + ")";
            }
            // Without an email, the details are returned only when an ID exists; a status alone is
            // not enough and gives null.
            if (!string.IsNullOrWhiteSpace(paypal.AccountId))
            {
                return accountDetails;
            }
            return null;
        }
        if (paymentSource.Venmo is not null)
        {
            VenmoWalletResponse venmo = paymentSource.Venmo;
            List<string> venmoParts = [];
            if (!string.IsNullOrWhiteSpace(venmo.UserName))
            {
                // Adds "@" only when it is missing, so "user1" becomes "@user1" and "@user1" is
                // not doubled.
                venmoParts.Add(venmo.UserName.Trim().StartsWith('@') ? venmo.UserName.Trim() : "@" + venmo.UserName.Trim());
            }
            if (!string.IsNullOrWhiteSpace(venmo.EmailAddress))
            {
                venmoParts.Add(venmo.EmailAddress.Trim());
            }
            if (!venmoParts.Any())
            {
                return null;
            }
            return string.Join(", ", venmoParts) + " (Venmo account)";
        }
        // Reached only when no card, PayPal or Venmo source is set. Apple Pay takes precedence
        // over Google Pay for both the email and the label, and a blank email gives null.
        string? walletEmail = (paymentSource.ApplePay != null) ? paymentSource.ApplePay.EmailAddress : paymentSource.GooglePay?.EmailAddress;
        string walletLabel = ((paymentSource.ApplePay != null) ? "Apple Pay account" : "Google Pay account");
        if (!string.IsNullOrWhiteSpace(walletEmail))
        {
            return walletEmail.Trim() + " (" + walletLabel + ")";
        }
        return null;
    }
}
