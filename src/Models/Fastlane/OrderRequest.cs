// PayPal REST v2 "create order" request models (POST /v2/checkout/orders).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;

/// <summary>
/// Values for the order's "intent". CAPTURE takes the funds when the order is captured. AUTHORIZE
/// only reserves them, and they are taken later through the authorization.
/// </summary>
public static class FastlaneOrderIntent
{
    public const string Capture = "CAPTURE";
    public const string Authorize = "AUTHORIZE";
}

/// <summary>
/// NO_SHIPPING sends no delivery address. SET_PROVIDED_ADDRESS makes PayPal use the address in
/// purchase_units[].shipping and not one the payer picks in PayPal.
/// </summary>
public static class FastlaneShippingPreference
{
    public const string NoShipping = "NO_SHIPPING";
    public const string SetProvidedAddress = "SET_PROVIDED_ADDRESS";
}

/// <summary>
/// Intent should be one of the FastlaneOrderIntent constants. The property is a plain string, so
/// nothing here enforces that.
/// </summary>
public class FastlaneOrderRequest
{
    [JsonProperty("intent")] public string Intent { get; set; }
    /// <summary>
    /// The amounts PayPal checks must add up. Items 2 × 10.00 give item_total 20.00; with shipping
    /// 5.00 and discount 3.00, amount.value must be 22.00.
    /// </summary>
    [JsonProperty("purchase_units")] public List<PurchaseUnit> PurchaseUnits { get; set; }
    /// <summary>
    /// Only the property for the funding source in use is expected to be set.
    /// </summary>
    [JsonProperty("payment_source")] public PaymentSource PaymentSource { get; set; }
    [JsonProperty("application_context")] public ApplicationContext ApplicationContext { get; set; }
}

// Used in requests and in order responses.
public class PurchaseUnit
{
    /// <summary>
    /// reference_id tells purchase units apart. custom_id is echoed back on the payment resources,
    /// where PaymentResource reads it.
    /// </summary>
    [JsonProperty("reference_id")] public string ReferenceId { get; set; }
    [JsonProperty("custom_id")] public string CustomId { get; set; }
    [JsonProperty("amount")] public Amount Amount { get; set; }
    [JsonProperty("items")] public List<Item> Items { get; set; }
    [JsonProperty("shipping")] public ShippingDetail Shipping { get; set; }
    /// <summary>
    /// Filled only when the unit is read from an order response; a request does not send it.
    /// </summary>
    [JsonProperty("payments")] public Payments Payments { get; set; }
}

/// <summary>
/// A monetary value as PayPal's JSON carries it: a three-letter currency code and the amount as
/// text.
/// </summary>
public class MoneyAmount
{
    [JsonProperty("currency_code")] public string CurrencyCode { get; set; }
    /// <summary>
    /// Kept as text, e.g. "19.99", with a dot as the decimal separator. A culture that formats it
    /// as "19,99" would not give a valid amount.
    /// </summary>
    [JsonProperty("value")] public string Value { get; set; }
}

public class Amount : MoneyAmount
{
    /// <summary>
    /// Adds the optional breakdown to a total. Line and breakdown values stay plain MoneyAmount.
    /// </summary>
    [JsonProperty("breakdown")] public AmountBreakdown Breakdown { get; set; }
}

public class AmountBreakdown
{
    [JsonProperty("item_total")] public MoneyAmount ItemTotal { get; set; }
    [JsonProperty("tax_total")] public MoneyAmount TaxTotal { get; set; }
    [JsonProperty("shipping")] public MoneyAmount Shipping { get; set; }
    [JsonProperty("handling")] public MoneyAmount Handling { get; set; }
    [JsonProperty("discount")] public MoneyAmount Discount { get; set; }
}

public class Item
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("description")] public string Description { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    /// <summary>
    /// PayPal takes the quantity as a whole number in text, e.g. "2".
    /// </summary>
    [JsonProperty("quantity")] public string Quantity { get; set; }
    [JsonProperty("category")] public string Category { get; set; }
    [JsonProperty("unit_amount")] public MoneyAmount UnitAmount { get; set; }
}

public class ShippingDetail
{
    [JsonProperty("name")] public ShippingName Name { get; set; }
    [JsonProperty("address")] public ShippingAddress Address { get; set; }
}

public class ShippingName
{
    [JsonProperty("full_name")] public string FullName { get; set; }
}

public class ShippingAddress
{
    [JsonProperty("address_line_1")] public string AddressLine1 { get; set; }
    [JsonProperty("address_line_2")] public string AddressLine2 { get; set; }
    /// <summary>
    /// admin_area_2 holds the city; admin_area_1 holds the state or province.
    /// </summary>
    [JsonProperty("admin_area_2")] public string AdminArea2 { get; set; }
    [JsonProperty("admin_area_1")] public string AdminArea1 { get; set; }
    [JsonProperty("postal_code")] public string PostalCode { get; set; }
    /// <summary>
    /// A two-letter country code, e.g. "US".
    /// </summary>
    [JsonProperty("country_code")] public string CountryCode { get; set; }
}

public class PaymentSource
{
    [JsonProperty("card")] public CardPaymentSource Card { get; set; }
    [JsonProperty("paypal")] public PayPalPaymentSource PayPal { get; set; }
    [JsonProperty("venmo")] public VenmoPaymentSource Venmo { get; set; }
}

public class CardPaymentSource
{
    /// <summary>
    /// A one-time token from the client side is sent here in place of card data.
    /// </summary>
    [JsonProperty("single_use_token")] public string SingleUseToken { get; set; }
}

public class VenmoPaymentSource
{
    [JsonProperty("email_address")] public string EmailAddress { get; set; }
    [JsonProperty("experience_context")] public ExperienceContext ExperienceContext { get; set; }
}

/// <summary>
/// Inherits email_address and experience_context, so the "paypal" object carries those plus name,
/// while "venmo" has no name.
/// </summary>
public class PayPalPaymentSource : VenmoPaymentSource
{
    [JsonProperty("name")] public PayerName Name { get; set; }
}

public class PayerName
{
    [JsonProperty("given_name")] public string GivenName { get; set; }
    [JsonProperty("surname")] public string Surname { get; set; }
}

public class ApplicationContext
{
    [JsonProperty("brand_name")] public string BrandName { get; set; }
    [JsonProperty("shipping_preference")] public string ShippingPreference { get; set; }
    [JsonProperty("return_url")] public string ReturnUrl { get; set; }
    [JsonProperty("cancel_url")] public string CancelUrl { get; set; }
}

// payment_source.{paypal|venmo}.experience_context: application_context fields plus buyer-flow hints.
public class ExperienceContext : ApplicationContext
{
    /// <summary>
    /// Both hints are plain strings passed through as set; no allowed values are checked here.
    /// </summary>
    [JsonProperty("user_action")] public string UserAction { get; set; }
    [JsonProperty("payment_method_preference")] public string PaymentMethodPreference { get; set; }
}
