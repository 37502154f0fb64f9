/*
 * Asks a remote licence service whether this plug-in is registered and keeps the answer for the
 * life of the instance. Every network call goes through PostAsync, which resets the per-request
 * fields and records a debug line; AskStatusAsync then maps that outcome to a LicenseStatus.
 * GetLicenseStatusAsync asks once and reuses the cached status. RefreshRegisterAsync replaces it
 * with a register answer, and RenewTrialPeriodAsync clears it so that the next read asks again.
 * GetErrors and GetDebug describe only the latest request, so read them right after the call they
 * belong to.
 */
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    // Licence client. Asks the licence server set by "PayPalFastlaneCheckout:LicenceServerUrl":
    // POST {base}/api/licence/{status|register|trial} with JSON {"serialNumber","storeUrl"};
    // the answer is JSON {"confirmed":bool,"status":"...","message":"...","trialEnd":"..."}.
    // Only a 2xx answer with "confirmed":true registers; anything else (no address, no serial, refusal, error) does not.
    public class TestDataPlugin
    {
        /// <summary>
        /// Read through IConfiguration, where the colon separates a section from its key.
        /// </summary>
        public const string ServerUrlSetting = "PayPalFastlaneCheckout:LicenceServerUrl";

        private readonly HttpClient _httpClient;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// Read once in the constructor, so a later configuration change is not seen by an existing
        /// instance.
        /// </summary>
        private readonly string _serverUrl;
        private readonly List<string> _errors = new();
        /// <summary>
        /// Null means no status has been asked for yet; GetLicenseStatusAsync fills it in.
        /// </summary>
        private LicenseStatus? _status;
        private string _trialPeriodEnd = string.Empty;
        private string _debug = string.Empty;
        private LicenseStatus? _lastRefusalStatus; // the status a refusal named, if any
        private bool _lastAnswered;                // the server answered the last request

        public TestDataPlugin(HttpClient httpClient, IConfiguration configuration, ISettingService settingService, IStoreContext storeContext)
        {
            _httpClient = httpClient;
            _settingService = settingService;
            _storeContext = storeContext;
            _serverUrl = configuration[ServerUrlSetting];
        }

        public bool HasErrors() => _errors.Count > 0;

        /// <summary>
        /// Returns a copy, so callers cannot change the list kept here.
        /// </summary>
        public IList<string> GetErrors() => _errors.ToList();

        public string GetDebug() => _debug;

        public string GetTrialPeriodEnd() => _trialPeriodEnd;

        /// <summary>
        /// Empty when there is no current store or the store has no Url; this value is sent as
        /// storeUrl.
        /// </summary>
        public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;

        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            // Any outcome is cached, failures included. An Unregistered caused by an unreachable
            // server stays until RefreshRegisterAsync or RenewTrialPeriodAsync runs.
            _status ??= await AskStatusAsync("status");
            return _status.Value;
        }

        // Registers again (after the settings were saved) and keeps the fresh answer.
        public async Task RefreshRegisterAsync()
        {
            _status = await AskStatusAsync("register");
        }

        public async Task<string> GetMessageAboutLicenceAsync()
        {
            // Development, and any other value not listed, falls through to the final
            // contact-support text.
            return await GetLicenseStatusAsync() switch
            {
                LicenseStatus.Registered => string.Empty,
                LicenseStatus.Unregistered => "The plug-in is not registered. Enter a serial number in its settings.",
                LicenseStatus.Expired => "The plug-in licence has expired.",
                LicenseStatus.TrialExpired => "The trial period of the plug-in has ended.",
                LicenseStatus.BadSerialNumber => "The serial number of the plug-in was not confirmed by the licence server.",
                _ => "The plug-in licence could not be confirmed. Please contact support."
            };
        }

        public async Task<bool> RenewTrialPeriodAsync()
        {
            // Unlike AskStatusAsync, this does not check for an empty serial number and posts it
            // as it is.
            var answer = await PostAsync("trial", await GetSerialNumberAsync());
            if (answer == null)
                return false;
            // A missing trialEnd becomes null through the string cast and is stored as empty.
            _trialPeriodEnd = (string)answer["trialEnd"] ?? string.Empty;
            _status = null; // ask again on the next read
            return true;
        }

        private async Task<string> GetSerialNumberAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // With no current store, store id 0 is used for the load.
            var settings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(store?.Id ?? 0);
            return settings?.SerialNumber?.Trim() ?? string.Empty;
        }

        private async Task<LicenseStatus> AskStatusAsync(string action)
        {
            // Cleared first, so a trial end from an earlier answer never survives a refusal or a
            // missing serial number.
            _trialPeriodEnd = string.Empty;
            var serialNumber = await GetSerialNumberAsync();
            if (string.IsNullOrEmpty(serialNumber))
            {
                _errors.Clear();
                _errors.Add("No serial number is set.");
                _debug = "No serial number: the licence server was not asked.";
                return LicenseStatus.Unregistered;
            }

            var answer = await PostAsync(action, serialNumber);
            if (answer != null)
            {
                _trialPeriodEnd = (string)answer["trialEnd"] ?? string.Empty;
                return LicenseStatus.Registered;
            }
            // Not confirmed: keep the server's own (non-registered) status when it names one.
            return _lastRefusalStatus is { } s && s != LicenseStatus.Registered && s != LicenseStatus.Development
                ? s
                : _lastAnswered ? LicenseStatus.BadSerialNumber : LicenseStatus.Unregistered;
        }

        // Posts the request; returns the answer only when the server confirms it, otherwise records why not.
        private async Task<JObject> PostAsync(string action, string serialNumber)
        {
            // Reset at the start of every request, so these fields describe this call only.
            _errors.Clear();
            _lastRefusalStatus = null;
            _lastAnswered = false;
            var body = JsonConvert.SerializeObject(new { serialNumber, storeUrl = await GetStoreUrlAsync() });
            // TrimEnd('/') lets the base be set with or without a trailing slash; an unset or
            // non-absolute value means nothing is sent.
            if (string.IsNullOrWhiteSpace(_serverUrl) || !Uri.TryCreate(_serverUrl.TrimEnd('/') + "/api/licence/" + action, UriKind.Absolute, out var uri))
            {
                _debug = $"POST api/licence/{action} {body} => not sent: no licence server address ({ServerUrlSetting})";
                _errors.Add("The licence server address is not configured.");
                return null;
            }

            try
            {
                using var response = await _httpClient.PostAsync(uri, new StringContent(body, Encoding.UTF8, "application/json"));
                var text = await response.Content.ReadAsStringAsync();
                _debug = $"POST {uri} {body} => {(int)response.StatusCode} {text}";
                JObject answer = null;
                // A body that is not JSON leaves answer null instead of throwing, and the reply
                // still counts as answered below.
                try { answer = JObject.Parse(text); } catch (JsonException) { }
                _lastAnswered = true;
                // Both checks must pass, so a 2xx reply with confirmed false and a confirmed true
                // on an error code are both refusals.
                if (response.IsSuccessStatusCode && answer?.Value<bool?>("confirmed") == true)
                    return answer;

                // The parse ignores case; IsDefined rejects numeric text that TryParse accepts but
                // that matches no member.
                if (Enum.TryParse<LicenseStatus>((string)answer?["status"], true, out var status) && Enum.IsDefined(status))
                    _lastRefusalStatus = status;
                // The server's message is used when it is non-empty; otherwise the HTTP status
                // code is reported.
                _errors.Add((string)answer?["message"] is { Length: > 0 } message
                    ? message
                    : $"The licence server refused the request ({(int)response.StatusCode}).");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Only transport failures and cancellations are caught here (HttpClient timeouts
                // arrive as TaskCanceledException); _lastAnswered stays false, and other
                // exceptions reach the caller.
                _debug = $"POST {uri} {body} => unreachable: {ex.Message}";
                _errors.Add("The licence server could not be reached.");
            }
            // Every outcome that is not a confirmed answer ends here with null.
            return null;
        }
    }
}
