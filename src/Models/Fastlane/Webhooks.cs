// PayPal webhook event payloads and /v1/notifications/webhooks models.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;

/// <summary>
/// Reads only resource_type, so a payload can be parsed once to learn its kind and again as
/// WebhookEventV2&lt;T&gt; with the matching resource class.
/// </summary>
public class WebhookEvent
{
    [JsonProperty("resource_type")] public string ResourceType { get; set; }
}

public class WebhookEventV2<T> : WebhookEvent
{
    [JsonProperty("resource")] public T Resource { get; set; }
}

/// <summary>
/// Empty subclasses that read the standard payment-resource JSON.
/// </summary>
public class AuthorizationWebhookResource : PaymentResource { }
public class CaptureWebhookResource : PaymentResource { }
public class RefundWebhookResource : PaymentResource { }

public class WebhookEventType
{
    [JsonProperty("name")] public string Name { get; set; }
}

public class CreateWebhookRequest
{
    [JsonProperty("url")] public string Url { get; set; }
    [JsonProperty("event_types")] public List<WebhookEventType> EventTypes { get; set; }
}

/// <summary>
/// Echoes the request's fields and adds the id PayPal assigns to the webhook.
/// </summary>
public class WebhookResponse : CreateWebhookRequest
{
    [JsonProperty("id")] public string Id { get; set; }
}
