// PayPal REST v2 order / payment responses (orders, authorizations, captures, refunds).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;

/// <summary>
/// Status is kept as PayPal's raw text, so callers compare strings.
/// </summary>
public class FastlaneOrderResponse
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("status")] public string Status { get; set; }
    /// <summary>
    /// The captures or authorizations made for the order are read from purchase_units[].payments.
    /// </summary>
    [JsonProperty("purchase_units")] public List<PurchaseUnit> PurchaseUnits { get; set; }
    [JsonProperty("payment_source")] public PaymentSourceResponse PaymentSource { get; set; }
}

/// <summary>
/// No list is initialised, so a kind absent from the JSON stays null, not empty.
/// </summary>
public class Payments
{
    [JsonProperty("captures")] public List<CaptureDetail> Captures { get; set; }
    [JsonProperty("authorizations")] public List<AuthorizationDetail> Authorizations { get; set; }
}

// Shared shape of /v2/payments resources (capture, authorization, void, refund).
public class PaymentResource
{
    [JsonProperty("id")] public string Id { get; set; }
    /// <summary>
    /// Raw status text. status_details.reason may explain a status that is not final, and it is
    /// null when the response has none.
    /// </summary>
    [JsonProperty("status")] public string Status { get; set; }
    [JsonProperty("status_details")] public StatusDetails StatusDetails { get; set; }
    /// <summary>
    /// A plain MoneyAmount, so a payment resource carries no breakdown.
    /// </summary>
    [JsonProperty("amount")] public MoneyAmount Amount { get; set; }
    [JsonProperty("custom_id")] public string CustomId { get; set; }
    [JsonProperty("invoice_id")] public string InvoiceId { get; set; }
    [JsonProperty("links")] public List<Link> Links { get; set; }
}

public class StatusDetails
{
    [JsonProperty("reason")] public string Reason { get; set; }
}

public class CaptureDetail : PaymentResource
{
    /// <summary>
    /// Capture and authorization carry the same processor_response shape, but they are separate
    /// types with no shared base below PaymentResource.
    /// </summary>
    [JsonProperty("processor_response")] public ProcessorResponse ProcessorResponse { get; set; }
}

public class AuthorizationDetail : PaymentResource
{
    [JsonProperty("processor_response")] public ProcessorResponse ProcessorResponse { get; set; }
}

/// <summary>
/// These empty subclasses only give each endpoint its own result type; they read exactly the same
/// JSON as their bases.
/// </summary>
public class FastlaneCaptureResponse : CaptureDetail { }
public class FastlaneVoidResponse : PaymentResource { }
public class FastlaneRefundResponse : PaymentResource { }

/// <summary>
/// The processor's codes are kept as raw text, with no interpretation here.
/// </summary>
public class ProcessorResponse
{
    [JsonProperty("avs_code")] public string AvsCode { get; set; }
    [JsonProperty("cvv_code")] public string CvvCode { get; set; }
    [JsonProperty("response_code")] public string ResponseCode { get; set; }
}

/// <summary>
/// Related-resource links. rel names the relation and method the HTTP verb for href.
/// </summary>
public class Link
{
    [JsonProperty("href")] public string Href { get; set; }
    [JsonProperty("rel")] public string Rel { get; set; }
    [JsonProperty("method")] public string Method { get; set; }
}

/// <summary>
/// Which property is set depends on how the buyer paid, so each one may be null.
/// </summary>
public class PaymentSourceResponse
{
    [JsonProperty("card")] public CardResponse Card { get; set; }
    [JsonProperty("paypal")] public PayPalWalletResponse PayPal { get; set; }
    [JsonProperty("venmo")] public VenmoWalletResponse Venmo { get; set; }
    [JsonProperty("apple_pay")] public ApplePayResponse ApplePay { get; set; }
    [JsonProperty("google_pay")] public GooglePayResponse GooglePay { get; set; }
}

public class CardResponse
{
    /// <summary>
    /// Only the last digits and brand come back, not the full card number.
    /// </summary>
    [JsonProperty("last_digits")] public string LastDigits { get; set; }
    [JsonProperty("brand")] public string Brand { get; set; }
    [JsonProperty("type")] public string Type { get; set; }
}

public class PayPalWalletResponse
{
    [JsonProperty("email_address")] public string EmailAddress { get; set; }
    [JsonProperty("account_id")] public string AccountId { get; set; }
    [JsonProperty("account_status")] public string AccountStatus { get; set; }
}

public class VenmoWalletResponse
{
    [JsonProperty("email_address")] public string EmailAddress { get; set; }
    [JsonProperty("user_name")] public string UserName { get; set; }
}

// Apple Pay / Google Pay wallets: payer email plus the underlying card.
public class ApplePayResponse
{
    [JsonProperty("email_address")] public string EmailAddress { get; set; }
    [JsonProperty("card")] public CardResponse Card { get; set; }
}

/// <summary>
/// Shares Apple Pay's shape by inheritance: payer email plus card.
/// </summary>
public class GooglePayResponse : ApplePayResponse { }
