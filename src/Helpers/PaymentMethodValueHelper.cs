using System;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;

/// <summary>
/// Builds and parses composite payment method values in the form <c>{systemName}|{fundingSource}</c>.
/// Plain system names without a funding source are also supported.
/// </summary>
public static class PaymentMethodValueHelper
{
    public const char Separator = '|';

    public static (string SystemName, string FundingSource) Split(string value)
    {
        if (string.IsNullOrEmpty(value))
            return (value, string.Empty);

        var idx = value.IndexOf(Separator);
        if (idx < 0)
            return (value, string.Empty);

        return (value.Substring(0, idx), value.Substring(idx + 1).Trim().ToLowerInvariant());
    }

    public static string Join(string systemName, string fundingSource)
    {
        if (string.IsNullOrEmpty(fundingSource))
            return systemName;

        return $"{systemName}{Separator}{fundingSource}";
    }

    public static bool IsKnownFundingSource(string fundingSource)
    {
        return !string.IsNullOrEmpty(fundingSource)
               && Array.IndexOf(PayPalFastlaneDefaults.FundingSources, fundingSource.ToLowerInvariant()) >= 0;
    }
}
