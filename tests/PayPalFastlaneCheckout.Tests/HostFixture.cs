using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using NopHost;
using PayPal.StandIn;
using Xunit;

// The host keeps EngineContext (a process-wide service locator): one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayPalFastlaneCheckout.Tests;

// The host (stubs/NopHost) with its PayPal and licence stand-ins on in-memory TestServers, seeded and with the
// plug-in installed, as HostStart composes it. Client is the admin/shopper's browser: cookies (session, antiforgery)
// kept, redirects not followed, base address the store's URL.
public sealed class HostFixture : IAsyncLifetime
{
    public HostStart Start { get; private set; }
    public HttpClient Client { get; private set; }
    // to the PayPal stand-in itself (its stand-in-only routes: /stand-in/orders/{id}/approve, /stand-in/webhooks/{id}/send)
    public HttpClient PayPalClient { get; private set; }
    public IServiceProvider Services => Start.Host.Services;
    public PayPalStandInState PayPal => Start.PayPal.Services.GetRequiredService<PayPalStandInState>();

    public async Task InitializeAsync()
    {
        _ = typeof(PayPalFastlaneCheckoutPlugin).Assembly; // the host uses the plug-in assembly already loaded
        Start = await HostStart.StartAsync([], inMemory: true);
        Client = new HttpClient(new CookieHandler { InnerHandler = Start.Host.GetTestServer().CreateHandler() })
        { BaseAddress = new Uri(HostStart.StoreUrl) };
        PayPalClient = new HttpClient(Start.PayPal.GetTestServer().CreateHandler()) { BaseAddress = new Uri("http://" + HostStart.PayPalHost) };
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        PayPalClient?.Dispose();
        if (Start != null)
            await Start.DisposeAsync();
    }

    // Runs host services outside a request, in a scope that EngineContext also resolves from.
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        EngineContext.Current.Initialize(Services);
        using (EngineContext.Current.BeginScope())
            return await work(EngineContext.Current.CurrentProvider);
    }

    public Task InScopeAsync(Func<IServiceProvider, Task> work) => InScopeAsync(async sp => { await work(sp); return 0; });

    // Puts the seeded products back into the shopper's cart (as after seeding); returns the cart size.
    public Task<int> FillCartAsync() => InScopeAsync(HostStart.FillCartAsync);

    // The fields a browser would post back from the page's form (the first, or the one whose action contains formAction):
    // inputs (ticked boxes only), the selected option of each select (else its first), text areas, in page order,
    // none that is disabled, incl. the antiforgery token.
    public async Task<List<KeyValuePair<string, string>>> GetFormAsync(string url, string formAction = null)
    {
        var html = await Client.GetStringAsync(url);
        var forms = Regex.Matches(html, @"<form\b([^>]*)>(.*?)</form>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var form = forms.FirstOrDefault(f => formAction == null || Attr(f.Groups[1].Value, "action")?.Contains(formAction, StringComparison.OrdinalIgnoreCase) == true)
            ?? throw new InvalidOperationException($"No form{(formAction == null ? "" : " for " + formAction)} on {url}");
        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match m in Regex.Matches(form.Groups[2].Value, @"<(?<tag>input)\b(?<attrs>[^>]*)>|<(?<tag>select|textarea)\b(?<attrs>[^>]*)>(?<body>.*?)</\k<tag>\s*>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            var (tag, attrs, body) = (m.Groups["tag"].Value.ToLowerInvariant(), m.Groups["attrs"].Value, m.Groups["body"].Value);
            var name = Attr(attrs, "name");
            var type = Attr(attrs, "type")?.ToLowerInvariant();
            if (name == null || Regex.IsMatch(attrs, @"\bdisabled\b") || type is "submit" or "button" or "reset"
                || type is "checkbox" or "radio" && !Regex.IsMatch(attrs, @"\bchecked\b"))
                continue;
            var options = Regex.Matches(body, @"<option\b([^>]*)>([^<]*)");
            var option = options.FirstOrDefault(o => Regex.IsMatch(o.Groups[1].Value, @"\bselected\b")) ?? options.FirstOrDefault();
            var value = tag switch
            {
                "select" => option == null ? null : Attr(option.Groups[1].Value, "value") ?? WebUtility.HtmlDecode(option.Groups[2].Value),
                "textarea" => WebUtility.HtmlDecode(Regex.Replace(body, @"^\r?\n", "")),
                _ => Attr(attrs, "value") ?? (type == "checkbox" ? "on" : "")
            };
            if (value != null)
                fields.Add(new(name, value));
        }
        return fields;
    }

    // Replaces (or adds) a field's value(s) in a form read by GetFormAsync.
    public static List<KeyValuePair<string, string>> Set(List<KeyValuePair<string, string>> fields, string name, params string[] values)
    {
        var at = fields.FindIndex(f => f.Key == name);
        fields.RemoveAll(f => f.Key == name);
        fields.InsertRange(at < 0 ? fields.Count : at, values.Select(v => new KeyValuePair<string, string>(name, v)));
        return fields;
    }

    public Task<HttpResponseMessage> PostFormAsync(string url, IEnumerable<KeyValuePair<string, string>> fields) =>
        Client.PostAsync(url, new FormUrlEncodedContent(fields));

    // Posts to an admin action with the antiforgery token taken from an admin page's form (the host checks it on every admin POST).
    public async Task<HttpResponseMessage> PostAdminAsync(string url, params (string Name, string Value)[] fields)
    {
        var token = (await GetFormAsync("Admin/Plugin/List")).First(f => f.Key == "__RequestVerificationToken");
        return await PostFormAsync(url, fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(token));
    }

    // Calls the PayPal stand-in's own routes with a JSON body; returns the JSON answer (status in "_status").
    public async Task<JsonObject> PayPalStandInAsync(string path, object body = null)
    {
        using var response = await PayPalClient.PostAsync(path, new StringContent(System.Text.Json.JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        var json = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        json["_status"] = (int)response.StatusCode;
        return json;
    }

    // the buyer approves a wallet (PayPal/Venmo) order, as PayPal's pop-up would
    public Task<JsonObject> ApproveAsync(string payPalOrderId, string email = null) =>
        PayPalStandInAsync($"/stand-in/orders/{payPalOrderId}/approve", email == null ? null : new { email_address = email });

    // PayPal sends a signed webhook event about a stored capture/authorization/refund to the webhook's URL
    public Task<JsonObject> SendWebhookAsync(string webhookId, string eventType, string resourceId) =>
        PayPalStandInAsync($"/stand-in/webhooks/{webhookId}/send", new { event_type = eventType, resource_id = resourceId });

    static string Attr(string attrs, string name)
    {
        var m = Regex.Match(attrs, $@"\b{name}\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
    }

    // keeps cookies as a browser does
    sealed class CookieHandler : DelegatingHandler
    {
        readonly CookieContainer cookies = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var header = cookies.GetCookieHeader(request.RequestUri!);
            if (header.Length > 0)
                request.Headers.Add("Cookie", header);
            var response = await base.SendAsync(request, ct);
            if (response.Headers.TryGetValues("Set-Cookie", out var values))
                foreach (var value in values)
                    cookies.SetCookies(request.RequestUri!, value);
            return response;
        }
    }
}

// Test classes that share one host: [Collection(HostCollection.Name)] and a HostFixture constructor parameter.
[CollectionDefinition(Name)]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
