/*
 * Asks a licence server about this plug-in and turns its answer into a LicenseStatus, a message
 * and an error list for display. The first question is a status request whose answer is cached in
 * _answer for the instance; register and extend-trial requests replace that cache. Each request
 * clears the error list and refills it from the answer, while the debug text keeps growing across
 * requests.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core.Http;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.GoCardlessPayment
{
    /// <summary>
    /// Licence states the licence server reports.
    /// </summary>
    public enum LicenseStatus
    {
        Unknown = 0,
        NotConfigured = 1,
        Refused = 2,
        Trial = 3,
        Expired = 4,
        Licensed = 5
    }

    /// <summary>
    /// The plug-in's licence client: sends the serial number and the store URL to the licence server
    /// (host configuration "Licence:ServerUrl") and reports what it answers.
    /// Protocol: JSON POST {serial, storeUrl, plugin} to {server}/register, /status or /extend-trial;
    /// answer {licensed, status, trialEnd, message, errors}.
    /// </summary>
    public class TestDataPlugin
    {
        public const string ServerUrlKey = "Licence:ServerUrl";

        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// Holds the non-blank errors of the latest request only.
        /// </summary>
        private readonly List<string> _errors = new();
        /// <summary>
        /// Only ever appended to, so it records every request, answer and error made through this
        /// instance.
        /// </summary>
        private readonly StringBuilder _debug = new();
        private LicenceAnswer? _answer;

        public TestDataPlugin(IConfiguration configuration, IHttpClientFactory httpClientFactory, ISettingService settingService, IStoreContext storeContext)
        {
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        /// <summary>
        /// A licensed answer yields Trial or Licensed. An unlicensed one yields its stated status
        /// only when that parses to a defined value other than Trial or Licensed, and Refused
        /// otherwise. For example, licensed false with status "expired" gives Expired, while status
        /// "trial" gives Refused. Enum.IsDefined rejects numeric strings that parse but name no
        /// member.
        /// </summary>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            var answer = await GetAnswerAsync();
            var known = Enum.TryParse<LicenseStatus>(answer.Status, true, out var status) && Enum.IsDefined(status);
            if (answer.Licensed)
                return status == LicenseStatus.Trial ? LicenseStatus.Trial : LicenseStatus.Licensed;
            return known && status is not (LicenseStatus.Trial or LicenseStatus.Licensed) ? status : LicenseStatus.Refused;
        }

        public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync())?.Url ?? "";

        /// <summary>
        /// Reads the cached answer without sending a request, so it is empty until another call has
        /// fetched one.
        /// </summary>
        public string GetTrialPeriodEnd() => _answer?.TrialEnd ?? "";

        public async Task<string?> GetMessageAboutLicenceAsync()
        {
            var answer = await GetAnswerAsync();
            if (answer.Licensed)
                return null;
            return string.IsNullOrWhiteSpace(answer.Message) ? "The plug-in is not licensed." : answer.Message;
        }

        public bool HasErrors() => _errors.Count > 0;

        public IEnumerable<string> GetErrors() => _errors;

        public string GetDebug() => _debug.ToString();

        public async Task RefreshRegisterAsync() => _answer = await SendAsync("register");

        public async Task<bool> RenewTrialPeriodAsync()
        {
            _answer = await SendAsync("extend-trial");
            return _answer.Licensed;
        }

        /// <summary>
        /// Sends a status request only while nothing is cached.
        /// </summary>
        private async Task<LicenceAnswer> GetAnswerAsync() => _answer ??= await SendAsync("status");

        private async Task<LicenceAnswer> SendAsync(string action)
        {
            _errors.Clear();
            var server = _configuration[ServerUrlKey];
            var answer = string.IsNullOrWhiteSpace(server) ? NotConfigured(action) : await PostAsync(server, action);
            // Null and blank error strings from the answer are dropped.
            _errors.AddRange((answer.Errors ?? new List<string>()).Where(error => !string.IsNullOrWhiteSpace(error)));
            return answer;
        }

        private LicenceAnswer NotConfigured(string action)
        {
            _debug.AppendLine($"Licence {action}: no licence server configured ({ServerUrlKey})");
            // Licensed stays false and the status is NotConfigured, which GetLicenseStatusAsync
            // passes through unchanged.
            return new LicenceAnswer
            {
                Status = nameof(LicenseStatus.NotConfigured),
                Message = "The licence server is not configured, so the plug-in is not licensed.",
                Errors = new List<string> { $"Set \"{ServerUrlKey}\" in the host's configuration." }
            };
        }

        private async Task<LicenceAnswer> PostAsync(string server, string action)
        {
            // The settings for store id 0 supply the serial number, and a null serial is sent as
            // an empty string.
            var settings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(0);
            // Trailing slashes on the configured server are removed, so exactly one separator
            // comes before the action.
            var url = server.TrimEnd('/') + "/" + action;
            var body = JsonConvert.SerializeObject(new { serial = settings.SerialNumber ?? "", storeUrl = await GetStoreUrlAsync(), plugin = PluginLog.SystemName });
            _debug.AppendLine($"Licence request: POST {url} {body}");
            try
            {
                // One 15-second limit covers both sending the request and reading the body.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var response = await _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient)
                    .PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"), cancellation.Token);
                var text = await response.Content.ReadAsStringAsync(cancellation.Token);
                _debug.AppendLine($"Licence answer: HTTP {(int)response.StatusCode} {text}");
                // The HTTP status code is only logged: any body that deserialises becomes the
                // answer, and a body that yields null produces an answer carrying just an error.
                return JsonConvert.DeserializeObject<LicenceAnswer>(text)
                    ?? new LicenceAnswer { Errors = new List<string> { $"The licence server answered HTTP {(int)response.StatusCode} without a body." } };
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException)
            {
                _debug.AppendLine($"Licence error: {exception.Message}");
                return new LicenceAnswer
                {
                    Status = nameof(LicenseStatus.Unknown),
                    Message = "The licence could not be checked.",
                    Errors = new List<string> { "The licence check failed: " + exception.Message }
                };
            }
        }

        private class LicenceAnswer
        {
            public bool Licensed { get; set; }
            public string? Status { get; set; }
            public string? TrialEnd { get; set; }
            public string? Message { get; set; }
            public List<string>? Errors { get; set; }
        }
    }
}
