using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services.Logging;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Infrastructure.Cache;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

/// <summary>
/// HTTP client for PayPal API calls
/// </summary>
public class PayPalFastlaneApiClient
{
    #region Cache Keys

    /// <summary>
    /// Cache time for access token in minutes
    /// </summary>
    private const int ACCESS_TOKEN_CACHE_MINUTES = 60;
    /// <summary>
    /// Cache time for client token in minutes
    /// </summary>
    private const int CLIENT_TOKEN_CACHE_MINUTES = 45;

    #endregion

    #region Fields

    private readonly HttpClient _httpClient;
    private PayPalFastlaneCheckoutSettings _settings;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ILogger _logger;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="PayPalFastlaneApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">HTTP client used for API communication</param>
    /// <param name="settings">PayPal configuration settings</param>
    /// <param name="staticCacheManager">Cache manager for API tokens</param>
    /// <param name="logger">Service for logging to database</param>
    /// <param name="zendatraLogger">File logger for debugging</param>
    public PayPalFastlaneApiClient(
        HttpClient httpClient,
        PayPalFastlaneCheckoutSettings settings,
        IStaticCacheManager staticCacheManager,
        ILogger logger,
        ZENDATRALogger zendatraLogger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _staticCacheManager = staticCacheManager ?? throw new ArgumentNullException(nameof(staticCacheManager));
        _logger = logger; // Can be null (optional dependency)
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Updates credentials used by the API client (for example, when plugin settings are changed at runtime).
    /// </summary>
    public void UseSettings(PayPalFastlaneCheckoutSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    #endregion

    #region Static Helpers

    /// <summary>
    /// Formats a decimal amount for the PayPal Orders API, respecting the rule that some ISO-4217
    /// currencies do not support fractional minor units.
    /// </summary>
    /// <remarks>
    /// This helper keeps the standard two-decimal format (e.g. "19.97") for the vast majority of
    /// currencies, and switches to integer logic for the small list of zero-decimal currencies.
    /// </remarks>
    /// <param name="amount">Monetary amount to format.</param>
    /// <param name="currencyCode">ISO-4217 currency code (case-insensitive).</param>
    /// <returns>A PayPal-compliant amount string.</returns>
    public static string FormatAmount(decimal amount, string currencyCode)
    {
        var format = PayPalFastlaneDefaults.CurrenciesWithoutDecimals
            .Contains((currencyCode ?? string.Empty).ToUpperInvariant())
            ? PayPalFastlaneDefaults.AmountFormatInteger
            : PayPalFastlaneDefaults.AmountFormatTwoDecimals;

        return amount.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Validates a PayPal Order ID against the expected charset/length.
    /// </summary>
    /// <remarks>
    /// Used before interpolating an Order ID into a URL path to prevent
    /// malformed IDs from reaching PayPal.
    /// </remarks>
    /// <param name="orderId">Candidate Order ID.</param>
    /// <returns><c>true</c> if the value matches the expected format; otherwise <c>false</c>.</returns>
    public static bool IsValidOrderId(string orderId)
    {
        return !string.IsNullOrEmpty(orderId)
            && System.Text.RegularExpressions.Regex.IsMatch(orderId, PayPalFastlaneDefaults.PayPalOrderIdPattern);
    }

    #endregion

    #region Error Parsing

    /// <summary>
    /// Extracts the most specific human-readable message from a PayPal REST error payload.
    /// </summary>
    /// <param name="content">Raw HTTP response body from PayPal.</param>
    /// <param name="fallback">Message to return when JSON parsing fails or no message is available.</param>
    /// <returns>The extracted PayPal message, or <paramref name="fallback"/>.</returns>
    private string GetPayPalMessage(string content, string fallback)
    {
        try
        {
            var error = JsonConvert.DeserializeObject<PayPalErrorResponse>(content);
            if (error?.Details != null && error.Details.Count > 0)
            {
                var detail = error.Details[0].Description;
                if (!string.IsNullOrEmpty(detail)) return detail;
            }
            if (!string.IsNullOrEmpty(error?.Message)) return error.Message;
        }
        catch
        {
            // Body was not parsable PayPal error JSON (HTML error page, empty body, etc.);
            // fall through and return the caller-provided fallback.
        }
        return fallback;
    }

    #endregion

    #region Private Methods - Error Logging

    /// <summary>
    /// Writes an API error to the database log if a logger is available.
    /// Failures are swallowed so logging cannot break the caller.
    /// </summary>
    /// <param name="exception">The exception that occurred.</param>
    /// <param name="methodName">Name of the calling method.</param>
    private async Task LogApiErrorAsync(Exception exception, string methodName)
    {
        try
        {
            if (_logger != null)
                await _logger.ErrorAsync($"PayPal API error in {methodName}: {exception.Message}", exception, null);
        }
        catch
        {
            // Silent fail - don't let logging errors break the caller
        }
    }

    #endregion

    #region Private Methods - HTTP Logging

    /// <summary>
    /// Writes HTTP request/response details to the debug log if enabled in settings.
    /// Authorization headers are obfuscated; failures are swallowed so logging cannot break the transaction.
    /// </summary>
    /// <param name="request">Outgoing PayPal request message.</param>
    /// <param name="response">Incoming PayPal response message.</param>
    /// <param name="content">Raw response body.</param>
    /// <param name="requestBody">Serialized request body, if any.</param>
    private async Task LogHttpAsync(HttpRequestMessage request, HttpResponseMessage response, 
        string content, string requestBody = null)
    {
        if (!_settings.showDebugInfo || _zendatraLogger == null) return;

        // Wrap in try-catch to never break the transaction for logging errors
        try
        {
            var log = new StringBuilder($"PayPal API: {request.Method} {request.RequestUri?.AbsolutePath}");
            if (request.Headers.TryGetValues("Authorization", out var vals))
                log.Append($"\nAuth: {vals.FirstOrDefault()?.Split(' ')[0]} ***");
            if (!string.IsNullOrEmpty(requestBody))
                log.Append(Environment.NewLine).Append($"Request: {requestBody}");
            log.Append(Environment.NewLine).Append($"Status: {(int)response.StatusCode} {response.StatusCode}");
            if (response.Headers.TryGetValues("paypal-debug-id", out var dbg))
                log.Append($"\nDebug-ID: {dbg.FirstOrDefault()}");
            log.Append(Environment.NewLine).Append($"Body: {FormatResponseForLog(content)}");

            await _zendatraLogger.LogMessageAsync(log.ToString());
        }
        catch
        {
            // Silent fail - don't let logging errors break the transaction
        }
    }

    /// <summary>
    /// Re-serializes a JSON payload with indentation for log readability; returns the raw
    /// content unchanged if it is not valid JSON (e.g. HTML error pages, empty bodies).
    /// </summary>
    /// <param name="content">Response body.</param>
    /// <returns>Pretty-printed JSON or the original string.</returns>
    private static string FormatResponseForLog(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return "EMPTY_OR_NULL";
            
        try
        {
            // Check if it's valid JSON
            using var textReader = new StringReader(content);
            using var jsonReader = new JsonTextReader(textReader);
            jsonReader.DateParseHandling = DateParseHandling.None; // Prevent date truncation
            jsonReader.FloatParseHandling = FloatParseHandling.Decimal; // Preserve decimals
            
            var token = JToken.ReadFrom(jsonReader);
            return token.ToString(Formatting.Indented);
        }
        catch
        {
            // Not valid JSON or parsing failed - return original
            return content;
        }
    }

    #endregion

    #region Additional Helper Methods

    /// <summary>
    /// Gets the base URL for PayPal API.
    /// </summary>
    /// <returns>The sandbox or production REST base URL.</returns>
    private string GetBaseUrl()
    {
        if (!_settings.UseSandbox)
            return "https://api-m.paypal.com";

        return "https://api-m.sandbox.paypal.com";
    }

    /// <summary>
    /// Generates a short, deterministic fingerprint of the current secret for cache key segregation.
    /// </summary>
    /// <remarks>
    /// Including a secret fingerprint in the cache key prevents a token issued under the old secret
    /// from being served after the merchant rotates credentials, without exposing the secret itself.
    /// </remarks>
    /// <returns>First 8 hex characters of the SHA-256 hash of the client secret.</returns>
    private string CalculateSecretFingerprint()
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_settings.ClientSecret ?? string.Empty)))[..8];
    }

    /// <summary>
    /// Creates a <see cref="CacheKey"/> with an explicit TTL.
    /// </summary>
    /// <param name="template">Base cache key template.</param>
    /// <param name="cacheTimeInMinutes">TTL to apply to the resulting key.</param>
    /// <param name="keyObjects">Parameters used to interpolate the template.</param>
    /// <returns>The configured cache key.</returns>
    private CacheKey PrepareCacheKey(CacheKey template, int cacheTimeInMinutes, params object[] keyObjects)
    {
        var key = _staticCacheManager.PrepareKey(template, keyObjects);
        key.CacheTime = cacheTimeInMinutes;
        return key;
    }

    /// <summary>
    /// Retrieves an app-level access token from the cache, or fetches a new one on cache miss.
    /// </summary>
    /// <returns>Access token string.</returns>
    private async Task<string> GenerateAccessTokenAsync()
    {
        var cacheKey = PrepareCacheKey(
            ModelCacheEventConsumer.ACCESS_TOKEN_CacheKey,
            ACCESS_TOKEN_CACHE_MINUTES,
            _settings.ClientId,
            CalculateSecretFingerprint(),
            _settings.UseSandbox);
        
        return await GetCachedTokenAsync(cacheKey, FetchAccessTokenAsync);
    }

    /// <summary>
    /// Retrieves a browser client token from the cache, or fetches a new one on cache miss.
    /// The token is scoped to the specific callback domain.
    /// </summary>
    /// <param name="fallbackDomain">Current store domain, used when settings lack one.</param>
    /// <returns>Client token string.</returns>
    public async Task<string> GenerateClientTokenAsync(string fallbackDomain = null)
    {
        var domain = !string.IsNullOrWhiteSpace(_settings.Domain)
            ? _settings.Domain
            : fallbackDomain;

        if (string.IsNullOrWhiteSpace(domain))
        {
            throw new InvalidOperationException("Host or fallback domain is required to get a PayPal client token.");
        }

        var cacheKey = PrepareCacheKey(
            ModelCacheEventConsumer.CLIENT_TOKEN_CacheKey,
            CLIENT_TOKEN_CACHE_MINUTES,
            _settings.ClientId,
            CalculateSecretFingerprint(),
            _settings.UseSandbox,
            domain);

        return await GetCachedTokenAsync(cacheKey, () => FetchClientTokenAsync(domain));
    }

    /// <summary>
    /// Gets a cached token if available; otherwise acquires and caches a new one.
    /// An expired cached entry is removed and acquired again.
    /// </summary>
    private async Task<string> GetCachedTokenAsync(CacheKey cacheKey, Func<Task<PayPalTokenCacheEntry>> acquire)
    {
        var entry = await _staticCacheManager.GetAsync(cacheKey, acquire);

        if (entry == null || !entry.IsExpired)
        {
            return entry?.Token;
        }

        await _staticCacheManager.RemoveAsync(cacheKey);
        entry = await _staticCacheManager.GetAsync(cacheKey, acquire);
        return entry?.Token;
    }

    /// <summary>
    /// Creates a request to the PayPal API authorized with the current access token.
    /// </summary>
    /// <returns>The prepared request message.</returns>
    private async Task<HttpRequestMessage> CreateAuthorizedRequestAsync(
        HttpMethod method,
        string endpoint)      // only the path; getAccessToken is already inside
    {
        var token = await GenerateAccessTokenAsync();
        return new HttpRequestMessage(method, $"{GetBaseUrl()}{endpoint}")
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", token),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };
    }

    /// <summary>
    /// Fetches a fresh access token from PayPal's OAuth endpoint.
    /// </summary>
    /// <returns>Access token cache entry.</returns>
    private async Task<PayPalTokenCacheEntry> FetchAccessTokenAsync()
    {
        var basicCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_settings.ClientId}:{_settings.ClientSecret}"));
        var request = new HttpRequestMessage(HttpMethod.Post, $"{GetBaseUrl()}/v1/oauth2/token");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicCredentials);
        request.Content = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(PayPalFastlaneDefaults.RequestTimeout));
        var response = await _httpClient.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync();
        var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(content);

        if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
        {
            throw new PayPalApiException("Failed to obtain access token", content);
        }

        return new PayPalTokenCacheEntry
        {
            Token = tokenResponse.AccessToken,
            ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 
                                  Math.Max(60, tokenResponse.ExpiresIn - 60)
        };
    }

    /// <summary>
    /// Performs the actual HTTP call against PayPal's OAuth endpoint to mint a new browser client token
    /// for a specific site domain.
    /// </summary>
    /// <param name="domain">Callback domain to embed in the token.</param>
    /// <returns>Cache entry with the token and its UTC expiry.</returns>
    private async Task<PayPalTokenCacheEntry> FetchClientTokenAsync(string domain)
    {
        var basicCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_settings.ClientId}:{_settings.ClientSecret}"));
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{GetBaseUrl()}/v1/oauth2/token");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicCredentials);

            var formData = new List<KeyValuePair<string, string>>
            {
                new("grant_type", "client_credentials"),
                new("response_type", "client_token"),
                new("intent", "sdk_init"),
                new("domains[]", domain)
            };

            request.Content = new FormUrlEncodedContent(formData);

            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"Requested method: POST{Environment.NewLine}" +
                    $"URL: {request.RequestUri}{Environment.NewLine}" +
                    $"Domain: {domain}");
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(PayPalFastlaneDefaults.RequestTimeout));
            var response = await _httpClient.SendAsync(request, cts.Token);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                if (_settings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync(
                        $"Client token response:{Environment.NewLine}" +
                        $"Response status: [{(int)response.StatusCode}] {response.StatusCode}{Environment.NewLine}" +
                        $"Body: {content}");
                }
                throw new PayPalApiException(GetPayPalMessage(content, $"Failed to get PayPal client token: {response.StatusCode}"), content);
            }

            var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(content);
            if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
            {
                throw new PayPalApiException("Failed to obtain client token - empty token received", content);
            }

            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"Client token response:{Environment.NewLine}" +
                    $"Response status: [{(int)response.StatusCode}] {response.StatusCode}{Environment.NewLine}" +
                    $"ExpiresIn: {tokenResponse.ExpiresIn}s  TokenLength: {tokenResponse.AccessToken?.Length ?? 0}");
            }

            return new PayPalTokenCacheEntry
            {
                Token = tokenResponse.AccessToken,
                ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() +
                                      Math.Max(60, tokenResponse.ExpiresIn - 300)
            };
        }
        catch (Exception ex)
        {
            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"Exception in FetchClientTokenAsync{Environment.NewLine}" +
                    $"Type: {ex.GetType().Name}{Environment.NewLine}" +
                    $"Message: {ex.Message}{Environment.NewLine}" +
                    $"StackTrace: {ex.StackTrace}");
            }
            throw;
        }
    }

    #endregion

    #region Orders API

    /// <summary>
    /// POST /v2/checkout/orders — Create a new PayPal order for Fastlane checkout.
    /// </summary>
    /// <param name="orderRequest">Parameter of type FastlaneOrderRequest.</param>
    /// <returns>A FastlaneOrderResponse result or the result returned by the called method.</returns>
    public async Task<FastlaneOrderResponse> CreateOrderAsync(FastlaneOrderRequest orderRequest)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, "/v2/checkout/orders");

        request.Headers.Add("PayPal-Request-Id", Guid.NewGuid().ToString());
        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");

        var json = JsonConvert.SerializeObject(orderRequest, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to create PayPal order: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// GET /v2/checkout/orders/{id} — Get an existing PayPal order's details.
    /// </summary>
    /// <param name="orderId">PayPal order ID returned by the browser SDK.</param>
    /// <returns>Order payload.</returns>
    public async Task<FastlaneOrderResponse> GetOrderAsync(string orderId)
    {
        if (!IsValidOrderId(orderId))
            throw new PayPalApiException("Invalid PayPal order ID", null);

        var request = await CreateAuthorizedRequestAsync(HttpMethod.Get, $"/v2/checkout/orders/{orderId}");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to get PayPal order: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// POST /v2/checkout/orders/{id}/capture.
    /// Captures payment for an order.
    /// </summary>
    /// <param name="orderId">PayPal order ID.</param>
    /// <param name="requestId">
    /// Optional PayPal-Request-Id. Supply the same value across retries of the same logical
    /// operation. A fresh GUID is generated when null.
    /// </param>
    /// <returns>A FastlaneOrderResponse result or the result returned by the called method.</returns>
    public async Task<FastlaneOrderResponse> CaptureOrderAsync(string orderId, string requestId = null)
    {
        if (!IsValidOrderId(orderId))
            throw new PayPalApiException("Invalid PayPal order ID", null);

        var request = await CreateAuthorizedRequestAsync(
            HttpMethod.Post,
            $"/v2/checkout/orders/{orderId}/capture");

        request.Headers.Add(
            "PayPal-Request-Id",
            string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString() : requestId);

        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");

        // Empty JSON body
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to capture PayPal order: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    /// <summary>
    /// POST /v2/checkout/orders/{id}/authorize.
    /// Authorises an order without capturing funds (Separate Capture flow).
    /// </summary>
    /// <param name="orderId">PayPal order ID.</param>
    /// <param name="requestId">
    /// Optional PayPal-Request-Id for idempotent retries. A fresh GUID is generated when null.
    /// </param>
    /// <returns>A FastlaneOrderResponse result or the result returned by the called method.</returns>
    public async Task<FastlaneOrderResponse> AuthorizeOrderAsync(string orderId, string requestId = null)
    {
        if (!IsValidOrderId(orderId))
            throw new PayPalApiException("Invalid PayPal order ID", null);

        var request = await CreateAuthorizedRequestAsync(
            HttpMethod.Post,
            $"/v2/checkout/orders/{orderId}/authorize");

        request.Headers.Add(
            "PayPal-Request-Id",
            string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString() : requestId);

        request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to authorize PayPal order: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<FastlaneOrderResponse>(content);
    }

    #endregion

    #region Payments API

    /// <summary>
    /// POST /v2/payments/authorizations/{id}/capture.
    /// Captures a previously authorized payment (Separate Capture flow).
    /// </summary>
    public async Task<FastlaneCaptureResponse> CaptureAuthorizationAsync(
        string authorizationId, decimal amount, string currencyCode)
    {
        var request = await CreateAuthorizedRequestAsync(
            HttpMethod.Post,
            $"/v2/payments/authorizations/{authorizationId}/capture");

        var body = new
        {
            amount = new { currency_code = currencyCode, value = FormatAmount(amount, currencyCode) }
        };

        var json = JsonConvert.SerializeObject(body);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content, json);

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to capture authorization: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<FastlaneCaptureResponse>(content);
    }

    /// <summary>
    /// POST /v2/payments/authorizations/{id}/void.
    /// Releases an authorization.
    /// </summary>
    public async Task<FastlaneVoidResponse> VoidAuthorizationAsync(string authorizationId)
    {
        var request = await CreateAuthorizedRequestAsync(
            HttpMethod.Post,
            $"/v2/payments/authorizations/{authorizationId}/void");

        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content);

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to void authorization: {response.StatusCode}"), content);
        }

        // Void returns no content on success (204 No Content)
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent || string.IsNullOrEmpty(content))
        {
            return new FastlaneVoidResponse { Id = authorizationId, Status = "VOIDED" };
        }

        return JsonConvert.DeserializeObject<FastlaneVoidResponse>(content);
    }

    /// <summary>
    /// POST /v2/payments/captures/{id}/refund.
    /// Refunds a captured payment, either in full (<paramref name="amount"/> null) or partially.
    /// </summary>
    public async Task<FastlaneRefundResponse> RefundCaptureAsync(string captureId, decimal? amount, string currencyCode)
    {
        var request = await CreateAuthorizedRequestAsync(
            HttpMethod.Post,
            $"/v2/payments/captures/{captureId}/refund");

        string json = null;
        if (amount.HasValue)
        {
            json = JsonConvert.SerializeObject(new
            {
                amount = new { currency_code = currencyCode, value = FormatAmount(amount.Value, currencyCode) }
            });
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        else
        {
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        }

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        await LogHttpAsync(request, response, content, amount.HasValue ? $"amount: {FormatAmount(amount.Value, currencyCode)} {currencyCode}" : "{}");

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to refund capture: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<FastlaneRefundResponse>(content);
    }

    #endregion

    #region Webhooks

    /// <summary>
    /// PayPal Fastlane — POST /v1/notifications/verify-webhook-signature
    /// Verifies that an inbound webhook was genuinely sent by PayPal.
    /// </summary>
    /// <param name="headers">All HTTP request headers received from PayPal.</param>
    /// <param name="webhookId">Webhook ID from the plugin settings.</param>
    /// <param name="rawBody">Raw JSON body of the webhook request.</param>
    public async Task<bool> VerifyWebhookSignatureAsync(
        IHeaderDictionary headers,
        string webhookId,
        string rawBody)
    {
        try
        {
            var request = await CreateAuthorizedRequestAsync(HttpMethod.Post,
                "/v1/notifications/verify-webhook-signature");

            var body = JsonConvert.SerializeObject(new
            {
                auth_algo = headers["Paypal-Auth-Algo"].ToString(),
                cert_url = headers["Paypal-Cert-Url"].ToString(),
                transmission_id = headers["Paypal-Transmission-Id"].ToString(),
                transmission_sig = headers["Paypal-Transmission-Sig"].ToString(),
                transmission_time = headers["Paypal-Transmission-Time"].ToString(),
                webhook_id = webhookId,
                webhook_event = new JRaw(rawBody)
            });

            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
                return false;

            var content = await response.Content.ReadAsStringAsync();
            var verifyResponse = JsonConvert.DeserializeObject<VerifyResponse>(content);

            return verifyResponse?.Status?.Equals("SUCCESS",
                StringComparison.OrdinalIgnoreCase) ?? false;
        }
        catch (Exception ex)
        {
            await LogApiErrorAsync(ex, nameof(VerifyWebhookSignatureAsync));
            return false;
        }
    }

    /// <summary>
    /// Gets a webhook registered on PayPal by its ID.
    /// </summary>
    /// <param name="webhookId">The PayPal webhook ID.</param>
    public async Task<WebhookResponse> GetWebhookAsync(string webhookId)
    {
        try
        {
            var request = await CreateAuthorizedRequestAsync(
                HttpMethod.Get,
                $"/v1/notifications/webhooks/{webhookId}");

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<WebhookResponse>(content);
        }
        catch (Exception ex)
        {
            await LogApiErrorAsync(ex, nameof(GetWebhookAsync));
            return null;
        }
    }

    /// <summary>
    /// Creates a new webhook on PayPal for the configured notification URL.
    /// Subscribes to the plugin's webhook event.
    /// </summary>
    /// <param name="webhookUrl">The notification URL to register with PayPal.</param>
    public async Task<WebhookResponse> CreateWebhookAsync(string webhookUrl)
    {
        var request = await CreateAuthorizedRequestAsync(HttpMethod.Post, "/v1/notifications/webhooks");

        var body = JsonConvert.SerializeObject(new CreateWebhookRequest
        {
            Url = webhookUrl,
            EventTypes = new List<WebhookEventType>
            {
                new WebhookEventType { Name = PayPalFastlaneDefaults.WebhookEventName }
            }
        }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new PayPalApiException(GetPayPalMessage(content, $"Failed to create webhook: {response.StatusCode}"), content);
        }

        return JsonConvert.DeserializeObject<WebhookResponse>(content);
    }

    /// <summary>
    /// Deletes a webhook from PayPal by its ID.
    /// </summary>
    /// <param name="webhookId">The PayPal webhook ID to delete.</param>
    public async Task<bool> DeleteWebhookAsync(string webhookId)
    {
        try
        {
            var request = await CreateAuthorizedRequestAsync(HttpMethod.Delete, $"/v1/notifications/webhooks/{webhookId}");
            var response = await _httpClient.SendAsync(request);
            return response.StatusCode == System.Net.HttpStatusCode.NoContent;
        }
        catch (Exception ex)
        {
            await LogApiErrorAsync(ex, nameof(DeleteWebhookAsync));
            return false;
        }
    }

    #endregion

    #region Response Models

    /// <summary>
    /// OAuth token response model
    /// </summary>
    private class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }

    /// <summary>
    /// Cache entry for PayPal tokens with expiration timestamp
    /// </summary>
    public class PayPalTokenCacheEntry
    {
        /// <summary>
        /// PayPal token (access token or client token)
        /// </summary>
        public string Token { get; set; }
        
        /// <summary>
        /// Unix timestamp (seconds since epoch) when token expires
        /// </summary>
        public long ExpiresAtUnixSeconds { get; set; }
        
        /// <summary>
        /// Whether token has expired
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAtUnixSeconds;
    }

    /// <summary>
    /// Webhook verification response model
    /// </summary>
    private class VerifyResponse
    {
        [JsonProperty("verification_status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// PayPal error response model
    /// </summary>
    private class PayPalErrorResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("details")]
        public List<PayPalErrorDetail> Details { get; set; }
    }

    /// <summary>
    /// PayPal error detail model
    /// </summary>
    private class PayPalErrorDetail
    {
        [JsonProperty("issue")]
        public string Issue { get; set; }
        
        [JsonProperty("description")]
        public string Description { get; set; }
    }

    #endregion
}
