// Stand-in for PayPal's REST API (OAuth token, Orders v2, Payments v2, webhooks and their signature check):
// state in memory, no card is charged. Stand-in-only calls live under /stand-in/ (buyer approval, webhook sender).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using static PayPal.StandIn.PayPalStandIn;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PayPalFastlaneCheckout.Tests")] // tests read the stored orders

namespace PayPal.StandIn;

public static class PayPalStandIn
{
    public static IServiceCollection AddPayPalStandIn(this IServiceCollection services, Action<PayPalStandInState>? configure = null)
    {
        var state = new PayPalStandInState();
        configure?.Invoke(state);
        services.AddHttpClient(PayPalStandInState.WebhookClientName);
        return services.AddSingleton(state);
    }

    public static IEndpointRouteBuilder MapPayPalStandIn(this IEndpointRouteBuilder e)
    {
        var s = e.ServiceProvider.GetService<PayPalStandInState>() ?? new PayPalStandInState();
        e.MapPost("/v1/oauth2/token", s.Token);
        e.MapPost("/v2/checkout/orders", s.Api(s.CreateOrder));
        e.MapGet("/v2/checkout/orders/{id}", s.Api((c, b) => s.Orders.TryGetValue(Id(c), out var o) ? Results.Json(s.Render(o, c)) : NotFound()));
        e.MapPost("/v2/checkout/orders/{id}/capture", s.Api((c, b) => s.OrderAction(c, true)));
        e.MapPost("/v2/checkout/orders/{id}/authorize", s.Api((c, b) => s.OrderAction(c, false)));
        e.MapPost("/v2/payments/authorizations/{id}/capture", s.Api(s.CaptureAuthorization));
        e.MapPost("/v2/payments/authorizations/{id}/void", s.Api(s.Void));
        e.MapPost("/v2/payments/captures/{id}/refund", s.Api(s.Refund));
        e.MapPost("/v1/notifications/verify-webhook-signature", s.Api(s.Verify));
        e.MapPost("/v1/notifications/webhooks", s.Api(s.CreateWebhook));
        e.MapGet("/v1/notifications/webhooks/{id}", s.Api((c, b) => s.Webhooks.TryGetValue(Id(c), out var w) ? Results.Json(Hook(Id(c), w)) : NotFound()));
        e.MapDelete("/v1/notifications/webhooks/{id}", s.Api((c, b) => s.Webhooks.Remove(Id(c)) ? Results.NoContent() : NotFound()));
        e.MapPost("/stand-in/orders/{id}/approve", s.Api(s.Approve, auth: false));
        e.MapPost("/stand-in/webhooks/{id}/send", s.SendWebhook);
        return e;
    }

    internal const string Base = PayPalStandInState.ApiBase;
    internal static string Id(HttpContext c) => c.Request.RouteValues["id"]?.ToString() ?? "";
    internal static string Now(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;
    internal static JsonObject Link(string href, string rel, string method) => new() { ["href"] = href, ["rel"] = rel, ["method"] = method };

    internal static IResult Err(int code, string issue, string description) => Results.Json(new JsonObject
    {
        ["name"] = code switch { 400 => "INVALID_REQUEST", 401 => "AUTHENTICATION_FAILURE", 404 => "RESOURCE_NOT_FOUND",
            422 => "UNPROCESSABLE_ENTITY", _ => "SERVICE_UNAVAILABLE" },
        ["message"] = code switch { 401 => "Authentication failed.", 404 => "The specified resource does not exist.",
            422 => "The requested action could not be performed.", _ => "Request is not well-formed or violates schema." },
        ["details"] = new JsonArray(new JsonObject { ["issue"] = issue, ["description"] = description })
    }, statusCode: code);

    internal static JsonObject NoNulls(JsonObject o)
    {
        foreach (var k in o.Where(x => x.Value == null).Select(x => x.Key).ToList()) o.Remove(k);
        return o;
    }

    internal static IResult NotFound() => Err(404, "INVALID_RESOURCE_ID", "Specified resource ID does not exist.");

    internal static async Task<JsonObject?> ReadJson(HttpContext c)
    {
        try
        {
            var text = await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject;
        }
        catch (Exception) { return null; }
    }

    internal static bool TryMoney(JsonNode? n, out string currency, out decimal value)
    {
        currency = Str(n?["currency_code"])?.ToUpperInvariant() ?? "";
        value = 0;
        return currency.Length == 3 && decimal.TryParse(Str(n?["value"]), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    internal static JsonObject Money(string currency, decimal value) => new()
    {
        ["currency_code"] = currency,
        ["value"] = value.ToString(currency is "HUF" or "JPY" or "TWD" ? "0" : "0.00", CultureInfo.InvariantCulture)
    };

    internal static JsonObject Hook(string id, (string Url, JsonArray Types) w) =>
        new() { ["id"] = id, ["url"] = w.Url, ["event_types"] = w.Types.DeepClone() };
}

internal sealed class Order
{
    public string Id = "", Intent = "", Status = "";
    public string? Funding; // card, paypal, venmo or null
    public JsonArray Units = new();
    public JsonObject? Source;
    public DateTime Created = DateTime.UtcNow;
    public readonly List<Payment> Pays = new();
}

// A capture, authorization or refund (Kind = "captures" | "authorizations" | "refunds", as in the URLs).
internal sealed class Payment
{
    public string Id = "", Kind = "", Status = "", Currency = "", OrderId = "", ParentKind = "", ParentId = "";
    public string? Reason, CustomId, InvoiceId;
    public decimal Value, Refunded;
    public JsonObject? Processor;
    public DateTime Created = DateTime.UtcNow;
}

public sealed class PayPalStandInState
{
    public const string ApiBase = "https://api-m.sandbox.paypal.com";
    public const string WebhookClientName = "PayPalStandInWebhooks";
    public const string AuthAlgo = "HMACSHA256";
    public const string CertUrl = ApiBase + "/v1/notifications/certs/CERT-STAND-IN";

    readonly object gate = new();
    readonly Dictionary<string, DateTime> tokens = new();
    internal readonly Dictionary<string, Order> Orders = new();
    readonly Dictionary<string, Payment> payments = new();
    internal readonly Dictionary<string, (string Url, JsonArray Types)> Webhooks = new();
    readonly Dictionary<string, string> idempotent = new();
    readonly HashSet<string> usedCardTokens = new();
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    static readonly HttpClient sharedClient = new();

    const string AZ09 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    string NewId()
    {
        string id;
        do id = RandomNumberGenerator.GetString(AZ09, 17);
        while (Orders.ContainsKey(id) || payments.ContainsKey(id) || Webhooks.ContainsKey(id));
        return id;
    }

    // Signature = base64(HMACSHA256(key, "transmission_id|transmission_time|webhook_id|SHA256 hex of the compact event JSON")).
    string Sign(string transmissionId, string time, string webhookId, string body) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(
            $"{transmissionId}|{time}|{webhookId}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))}")));

    // Bearer check, JSON body, then the handler under the state lock.
    internal RequestDelegate Api(Func<HttpContext, JsonObject, IResult> handler, bool auth = true) => async c =>
    {
        var header = c.Request.Headers.Authorization.ToString();
        var body = await ReadJson(c);
        IResult result;
        lock (gate)
            result = auth && !(header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..].Trim(), out var exp) && exp > DateTime.UtcNow)
                ? Err(401, "INVALID_TOKEN", "The access token is missing, unknown or expired.")
                : body == null ? Err(400, "MALFORMED_REQUEST_JSON", "The request JSON is not well formed.") : handler(c, body);
        await result.ExecuteAsync(c);
    };

    internal async Task Token(HttpContext c)
    {
        string id = "", secret = "", header = c.Request.Headers.Authorization.ToString();
        try
        {
            var pair = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())) : "";
            if (pair.IndexOf(':') is var i and > 0) (id, secret) = (pair[..i], pair[(i + 1)..]);
        }
        catch (FormatException) { }
        var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
        IResult result;
        lock (gate)
        {
            // Any non-empty client id and secret are accepted here, where PayPal answers 401 for
            // unknown credentials; PayPal's OAuth errors also use error and error_description
            // fields rather than the Err shape.
            if (id == "" || secret == "")
                result = Err(401, "INVALID_CLIENT", "Client Authentication failed");
            else if (form["grant_type"] != "client_credentials")
                result = Err(400, "UNSUPPORTED_GRANT_TYPE", "Grant type is null or not supported");
            else if (form["response_type"] == "client_token")
                result = string.IsNullOrWhiteSpace(form["domains[]"])
                    ? Err(400, "MISSING_REQUIRED_PARAMETER", "domains[] is required for a client token.")
                    : Results.Json(new JsonObject { ["access_token"] = "CT-" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)),
                        ["token_type"] = "Bearer", ["expires_in"] = 3600 });
            else
            {
                var token = "A21AA" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_", 60);
                tokens[token] = DateTime.UtcNow.AddSeconds(32400);
                result = Results.Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 32400 });
            }
        }
        await result.ExecuteAsync(c);
    }

    internal JsonObject Render(Order o, HttpContext c)
    {
        var units = (JsonArray)o.Units.DeepClone();
        if (o.Pays.Count > 0 && units[0] is JsonObject unit)
            unit["payments"] = new JsonObject(o.Pays.GroupBy(p => p.Kind).Select(g =>
                KeyValuePair.Create(g.Key, (JsonNode?)new JsonArray(g.Select(p => (JsonNode)Render(p)).ToArray()))));
        var links = new JsonArray(Link($"{Base}/v2/checkout/orders/{o.Id}", "self", "GET"));
        if (o.Status is "CREATED" or "PAYER_ACTION_REQUIRED")
            links.Add(Link($"{c.Request.Scheme}://{c.Request.Host}/stand-in/orders/{o.Id}/approve", o.Status == "CREATED" ? "approve" : "payer-action", "POST"));
        return NoNulls(new JsonObject
        {
            ["id"] = o.Id, ["intent"] = o.Intent, ["status"] = o.Status, ["purchase_units"] = units,
            ["payment_source"] = o.Source?.DeepClone(), ["create_time"] = Now(o.Created), ["links"] = links
        });
    }

    // Card orders (payment_source.card.single_use_token) are processed at once, from the token text (case-insensitive):
    // "decline" -> capture DECLINED / authorization DENIED (response_code 0500), "pending" -> PENDING (reason PENDING_REVIEW),
    // else COMPLETED / CREATED (0000); "avsfail" -> avs_code N (else Y), "cvvfail" -> cvv_code N (else M);
    // brand = first of mastercard|amex|discover|visa in the token (else VISA), "debit" -> DEBIT (else CREDIT),
    // last_digits = last 4 digits of the token (else 4 digits from its hash). Each token can be used once.
    internal IResult CreateOrder(HttpContext c, JsonObject b)
    {
        var intent = Str(b["intent"])?.ToUpperInvariant();
        if (intent is not ("CAPTURE" or "AUTHORIZE"))
            return Err(400, "INVALID_PARAMETER_VALUE", "intent must be CAPTURE or AUTHORIZE.");
        if (b["purchase_units"] is not JsonArray { Count: > 0 } units || units[0] is not JsonObject pu)
            return Err(400, "MISSING_REQUIRED_PARAMETER", "purchase_units is required.");
        if (!TryMoney(pu["amount"], out var currency, out var total))
            return Err(400, "INVALID_PARAMETER_VALUE", "purchase_units[0].amount needs a currency_code and a value.");
        // PayPal's sum checks: item_total = sum(unit_amount * quantity); value = item_total + tax + shipping + handling - discount.
        var items = pu["items"] as JsonArray;
        // Items sent without a breakdown pass unchecked here, while PayPal rejects them with
        // ITEM_TOTAL_REQUIRED.
        if (pu["amount"]!["breakdown"] is JsonObject bd)
        {
            decimal Part(string name) => TryMoney(bd[name], out _, out var v) ? v : 0;
            if (items is { Count: > 0 } && items.Sum(i => (TryMoney(i?["unit_amount"], out _, out var u) ? u : 0)
                    * (int.TryParse(Str(i?["quantity"]), out var q) ? q : 1)) != Part("item_total"))
                return Err(422, "ITEM_TOTAL_MISMATCH", "item_total must equal the sum of unit_amount * quantity.");
            if (Part("item_total") + Part("tax_total") + Part("shipping") + Part("handling") + Part("insurance")
                - Part("discount") - Part("shipping_discount") != total)
                return Err(422, "AMOUNT_MISMATCH", "value must equal item_total + tax_total + shipping + handling + insurance - discount - shipping_discount.");
        }

        var o = new Order { Id = NewId(), Intent = intent, Units = (JsonArray)units.DeepClone() };
        if (o.Units[0] is JsonObject first && first["reference_id"] == null) first["reference_id"] = "default";
        var source = b["payment_source"] as JsonObject;
        if (source?["card"] is JsonObject card)
        {
            var token = Str(card["single_use_token"]);
            if (string.IsNullOrWhiteSpace(token))
                return Err(400, "MISSING_REQUIRED_PARAMETER", "payment_source.card.single_use_token is required.");
            if (!usedCardTokens.Add(token))
                return Err(422, "INVALID_PAYMENT_SOURCE", "The single-use token has already been used.");
            var t = token.ToLowerInvariant();
            var digits = new string(token.Where(char.IsAsciiDigit).ToArray());
            o.Funding = "card";
            o.Source = new JsonObject
            {
                ["card"] = new JsonObject
                {
                    ["last_digits"] = digits.Length >= 4 ? digits[^4..] : (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(token))) % 10000).ToString("D4"),
                    ["brand"] = new[] { "mastercard", "amex", "discover", "visa" }.FirstOrDefault(t.Contains)?.ToUpperInvariant() ?? "VISA",
                    ["type"] = t.Contains("debit") ? "DEBIT" : "CREDIT"
                }
            };
            bool capture = intent == "CAPTURE", declined = t.Contains("decline"), pending = t.Contains("pending");
            var p = AddPayment(o, capture ? "captures" : "authorizations",
                declined ? (capture ? "DECLINED" : "DENIED") : pending ? "PENDING" : capture ? "COMPLETED" : "CREATED", currency, total, "orders", o.Id);
            p.Reason = pending ? "PENDING_REVIEW" : null;
            p.Processor = new JsonObject
            {
                ["avs_code"] = t.Contains("avsfail") ? "N" : "Y", ["cvv_code"] = t.Contains("cvvfail") ? "N" : "M",
                ["response_code"] = declined ? "0500" : "0000"
            };
            o.Status = "COMPLETED";
        }
        else
        {
            // wallet (paypal / venmo) or no payment source: waits for the buyer's approval
            o.Funding = source?["venmo"] != null ? "venmo" : source?["paypal"] != null ? "paypal" : null;
            if (o.Funding != null && source![o.Funding]?.DeepClone() is JsonObject wallet)
            {
                wallet.Remove("experience_context");
                o.Source = new JsonObject { [o.Funding] = wallet };
            }
            o.Status = o.Funding != null ? "PAYER_ACTION_REQUIRED" : "CREATED";
        }
        Orders[o.Id] = o;
        return Results.Json(Render(o, c), statusCode: 201);
    }

    Payment AddPayment(Order o, string kind, string status, string currency, decimal value, string parentKind, string parentId)
    {
        var unit = o.Units[0]!;
        var p = new Payment
        {
            Id = NewId(), Kind = kind, Status = status, Currency = currency, Value = value, OrderId = o.Id,
            ParentKind = parentKind, ParentId = parentId, CustomId = Str(unit["custom_id"]), InvoiceId = Str(unit["invoice_id"])
        };
        payments[p.Id] = p;
        o.Pays.Add(p);
        return p;
    }

    // Buyer approval (replaces PayPal's pop-up); the body may carry email_address and (venmo) user_name.
    internal IResult Approve(HttpContext c, JsonObject b)
    {
        if (!Orders.TryGetValue(Id(c), out var o)) return NotFound();
        if (o.Status is not ("CREATED" or "PAYER_ACTION_REQUIRED"))
            return Err(422, "ORDER_NOT_APPROVABLE", $"An order with status {o.Status} cannot be approved.");
        var funding = o.Funding ?? "paypal";
        var wallet = o.Source?[funding]?.DeepClone() as JsonObject ?? new JsonObject();
        var email = Str(b["email_address"]) ?? Str(wallet["email_address"]) ?? $"buyer.{o.Id.ToLowerInvariant()}@example.com";
        wallet["email_address"] = email;
        wallet["account_id"] = new string(SHA256.HashData(Encoding.UTF8.GetBytes(email)).Take(13).Select(x => AZ09[x % 36]).ToArray());
        if (funding == "venmo")
            wallet["user_name"] = Str(b["user_name"]) ?? email.Split('@')[0];
        else
            wallet["account_status"] = "VERIFIED";
        (o.Funding, o.Source, o.Status) = (funding, new JsonObject { [funding] = wallet }, "APPROVED");
        return Results.Json(Render(o, c));
    }

    // Orders capture/authorize: APPROVED orders only; a repeated PayPal-Request-Id gets the first successful answer again.
    internal IResult OrderAction(HttpContext c, bool capture)
    {
        if (!Orders.TryGetValue(Id(c), out var o)) return NotFound();
        var requestId = c.Request.Headers["PayPal-Request-Id"].ToString();
        var idemKey = $"{c.Request.Path}|{requestId}";
        if (requestId != "" && idempotent.TryGetValue(idemKey, out var earlier))
            return Results.Text(earlier, "application/json", Encoding.UTF8, 200);
        if (o.Intent != (capture ? "CAPTURE" : "AUTHORIZE"))
            return Err(422, "ACTION_DOES_NOT_MATCH_INTENT", $"Order was created with an intent of '{o.Intent}'.");
        if (o.Status == "COMPLETED")
            return Err(422, capture ? "ORDER_ALREADY_CAPTURED" : "ORDER_ALREADY_AUTHORIZED", "The order has already been processed.");
        if (o.Status != "APPROVED")
            return Err(422, "ORDER_NOT_APPROVED", "Payer has not yet approved the Order for payment.");
        TryMoney(o.Units[0]?["amount"], out var currency, out var total);
        AddPayment(o, capture ? "captures" : "authorizations", capture ? "COMPLETED" : "CREATED", currency, total, "orders", o.Id);
        o.Status = "COMPLETED";
        var json = Render(o, c).ToJsonString();
        if (requestId != "") idempotent[idemKey] = json;
        return Results.Text(json, "application/json", Encoding.UTF8, 201);
    }

    static JsonObject Render(Payment p)
    {
        var self = $"{Base}/v2/payments/{p.Kind}/{p.Id}";
        var links = new JsonArray(Link(self, "self", "GET"));
        if (p.Kind == "captures" && p.Status is "COMPLETED" or "PARTIALLY_REFUNDED") links.Add(Link(self + "/refund", "refund", "POST"));
        if (p.Kind == "authorizations" && p.Status == "CREATED")
        {
            links.Add(Link(self + "/capture", "capture", "POST"));
            links.Add(Link(self + "/void", "void", "POST"));
        }
        links.Add(Link(Base + (p.ParentKind == "orders" ? "/v2/checkout/orders/" : $"/v2/payments/{p.ParentKind}/") + p.ParentId, "up", "GET"));
        return NoNulls(new JsonObject
        {
            ["id"] = p.Id, ["status"] = p.Status, ["amount"] = Money(p.Currency, p.Value),
            ["status_details"] = p.Reason == null ? null : new JsonObject { ["reason"] = p.Reason },
            ["custom_id"] = p.CustomId, ["invoice_id"] = p.InvoiceId,
            ["processor_response"] = p.Processor?.DeepClone(), ["links"] = links, ["create_time"] = Now(p.Created)
        });
    }

    // Optional body amount (default: max) in the payment's currency.
    static IResult? AmountOf(JsonObject b, Payment p, decimal max, out decimal value)
    {
        value = max;
        if (b["amount"] == null) return null;
        if (!TryMoney(b["amount"], out var currency, out value) || value <= 0)
            return Err(400, "INVALID_PARAMETER_VALUE", "amount needs a currency_code and a positive value.");
        return currency != p.Currency ? Err(422, "CURRENCY_MISMATCH", $"The currency must be {p.Currency}.") : null;
    }

    static IResult AuthorizationNotUsable(Payment a) => Err(422,
        a.Status switch { "CAPTURED" => "AUTHORIZATION_ALREADY_CAPTURED", "VOIDED" => "AUTHORIZATION_VOIDED", _ => "AUTHORIZATION_" + a.Status },
        $"The authorization is {a.Status} and cannot be captured or voided.");

    internal IResult CaptureAuthorization(HttpContext c, JsonObject b)
    {
        if (!payments.TryGetValue(Id(c), out var a) || a.Kind != "authorizations") return NotFound();
        if (a.Status != "CREATED") return AuthorizationNotUsable(a);
        if (AmountOf(b, a, a.Value, out var value) is { } error) return error;
        if (value > a.Value) return Err(422, "MAX_CAPTURE_AMOUNT_EXCEEDED", "Capture amount exceeds the authorized amount.");
        // Any capture, partial or full, closes the authorization here; PayPal keeps a partly
        // captured authorization open as PARTIALLY_CAPTURED for further captures unless
        // final_capture is set.
        a.Status = "CAPTURED";
        var capture = AddPayment(Orders[a.OrderId], "captures", "COMPLETED", a.Currency, value, "authorizations", a.Id);
        (capture.CustomId, capture.InvoiceId) = (a.CustomId, a.InvoiceId);
        return Results.Json(Render(capture), statusCode: 201);
    }

    internal IResult Void(HttpContext c, JsonObject b)
    {
        if (!payments.TryGetValue(Id(c), out var a) || a.Kind != "authorizations") return NotFound();
        if (a.Status != "CREATED") return AuthorizationNotUsable(a);
        a.Status = "VOIDED";
        return c.Request.Headers["Prefer"].ToString().Contains("return=representation") ? Results.Json(Render(a)) : Results.NoContent();
    }

    internal IResult Refund(HttpContext c, JsonObject b)
    {
        if (!payments.TryGetValue(Id(c), out var cp) || cp.Kind != "captures") return NotFound();
        if (cp.Status is not ("COMPLETED" or "PARTIALLY_REFUNDED"))
            return Err(422, cp.Status == "REFUNDED" ? "CAPTURE_FULLY_REFUNDED" : "REFUND_NOT_ALLOWED", $"A capture with status {cp.Status} cannot be refunded.");
        var left = cp.Value - cp.Refunded;
        if (AmountOf(b, cp, left, out var value) is { } error) return error;
        if (value > left)
            return Err(422, "REFUND_AMOUNT_EXCEEDED", "The refund amount exceeds what is left of the capture.");
        cp.Refunded += value;
        cp.Status = cp.Refunded >= cp.Value ? "REFUNDED" : "PARTIALLY_REFUNDED";
        var refund = AddPayment(Orders[cp.OrderId], "refunds", "COMPLETED", cp.Currency, value, "captures", cp.Id);
        (refund.CustomId, refund.InvoiceId) = (cp.CustomId, cp.InvoiceId);
        return Results.Json(Render(refund), statusCode: 201);
    }

    internal IResult CreateWebhook(HttpContext c, JsonObject b)
    {
        var url = Str(b["url"]);
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return Err(400, "INVALID_PARAMETER_VALUE", "url must be an absolute URL.");
        if (b["event_types"] is not JsonArray { Count: > 0 } types)
            return Err(400, "MISSING_REQUIRED_PARAMETER", "event_types is required.");
        var id = NewId();
        Webhooks[id] = (url!, (JsonArray)types.DeepClone());
        return Results.Json(Hook(id, Webhooks[id]), statusCode: 201);
    }

    // SUCCESS only for a registered webhook and the signature this stand-in made for exactly this event body.
    internal IResult Verify(HttpContext c, JsonObject b)
    {
        var f = new Dictionary<string, string>();
        foreach (var name in new[] { "auth_algo", "cert_url", "transmission_id", "transmission_sig", "transmission_time", "webhook_id" })
            if (string.IsNullOrEmpty(f[name] = Str(b[name]) ?? ""))
                return Err(400, "MISSING_REQUIRED_PARAMETER", $"{name} is required.");
        if (b["webhook_event"] is not JsonObject evt)
            return Err(400, "MISSING_REQUIRED_PARAMETER", "webhook_event is required.");
        var expected = Sign(f["transmission_id"], f["transmission_time"], f["webhook_id"], evt.ToJsonString());
        var ok = Webhooks.ContainsKey(f["webhook_id"]) && f["auth_algo"] == AuthAlgo && f["cert_url"] == CertUrl
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(f["transmission_sig"]));
        return Results.Json(new JsonObject { ["verification_status"] = ok ? "SUCCESS" : "FAILURE" });
    }

    // Stand-in only: POST /stand-in/webhooks/{webhookId}/send {event_type, resource_id} builds the event from the stored
    // capture/authorization/refund, signs it, posts it to the webhook's url and answers {status_code, event}.
    internal async Task SendWebhook(HttpContext c)
    {
        var b = await ReadJson(c);
        IResult? result = null;
        string body = "", url = "", transmissionId = Guid.NewGuid().ToString(), time = Now(DateTime.UtcNow), sig = "";
        lock (gate)
        {
            var eventType = Str(b?["event_type"]);
            if (!Webhooks.TryGetValue(Id(c), out var w) || !payments.TryGetValue(Str(b?["resource_id"]) ?? "", out var p))
                result = NotFound();
            else if (string.IsNullOrWhiteSpace(eventType))
                result = Err(400, "MISSING_REQUIRED_PARAMETER", "event_type is required.");
            else
            {
                var eventId = "WH-" + NewId() + "-" + NewId();
                var kind = p.Kind.TrimEnd('s');
                body = new JsonObject
                {
                    ["id"] = eventId, ["event_version"] = "1.0", ["create_time"] = time, ["resource_type"] = kind,
                    ["resource_version"] = "2.0", ["event_type"] = eventType,
                    ["summary"] = $"Payment {kind} {p.Status.ToLowerInvariant()}", ["resource"] = Render(p)
                }.ToJsonString();
                url = w.Url;
                sig = Sign(transmissionId, time, Id(c), JsonNode.Parse(body)!.ToJsonString());
            }
        }
        if (result == null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            foreach (var (name, value) in new[] { ("AUTH-ALGO", AuthAlgo), ("CERT-URL", CertUrl), ("TRANSMISSION-ID", transmissionId),
                ("TRANSMISSION-SIG", sig), ("TRANSMISSION-TIME", time) })
                request.Headers.Add("PAYPAL-" + name, value);
            var client = c.RequestServices.GetService<IHttpClientFactory>()?.CreateClient(WebhookClientName) ?? sharedClient;
            try
            {
                using var response = await client.SendAsync(request);
                result = Results.Json(new JsonObject { ["status_code"] = (int)response.StatusCode, ["event"] = JsonNode.Parse(body) });
            }
            catch (HttpRequestException ex)
            {
                result = Err(502, "WEBHOOK_DELIVERY_FAILED", ex.Message);
            }
        }
        await result.ExecuteAsync(c);
    }
}
