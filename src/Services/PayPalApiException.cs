/*
 * Exception for a failed PayPal API call that keeps the raw response body alongside the message.
 */
using System;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

public class PayPalApiException : Exception
{
    public string ResponseContent { get; }

    public PayPalApiException(string message, string responseContent) : base(message)
    {
        ResponseContent = responseContent;
    }
}
