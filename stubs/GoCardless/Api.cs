// Stand-in for the GoCardless API: settings, ids, JSON helpers, error bodies and the webhook sender.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace GoCardlessStub;

/// <summary>Settings from the "GoCardless" configuration section (arguments, environment or appsettings).</summary>
public class Settings(IConfiguration configuration)
{
    private readonly IConfigurationSection _section = configuration.GetSection("GoCardless");

    public string WebhookUrl => _section["WebhookUrl"] ?? "http://127.0.0.1:5080/GoCardlessPayment/Webhook";
    public string WebhookSecret => _section["WebhookSecret"] ?? "webhook_secret";
    public int WebhookDelayMs => int.TryParse(_section["WebhookDelayMs"], out var delay) ? delay : 500;
    public string[] Tokens => (_section["Tokens"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>API requests allowed per access token a minute, as GoCardless limits them (1000 unless set).</summary>
    public int RateLimit => int.TryParse(_section["RateLimit"], out var limit) ? limit : 1000;

    /// <summary>A configured token list is exact; without one any sandbox token ("sandbox_…") is accepted.</summary>
    public bool Accepts(string token) => !string.IsNullOrEmpty(token) &&
        (Tokens.Length > 0 ? Tokens.Contains(token, StringComparer.Ordinal) : token.StartsWith("sandbox_", StringComparison.Ordinal));
}

/// <summary>A GoCardless error answer: {"error":{message, documentation_url, type, request_id, code, errors[]}}.</summary>
public class ApiException(int code, string type, string message, params JsonObject[] errors) : Exception(message)
{
    public int Code => code;

    public JsonObject Body(string requestId)
    {
        var first = errors.Select(e => (string)e["reason"]).FirstOrDefault(r => r != null);
        return new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["message"] = Message,
                ["errors"] = new JsonArray(errors.Select(e => (JsonNode)e.DeepClone()).ToArray()),
                ["documentation_url"] = "https://developer.gocardless.com/api-reference#" + (first ?? type),
                ["type"] = type,
                ["request_id"] = requestId,
                ["code"] = Code
            }
        };
    }

    public static ApiException Usage(int code, string reason, string message) =>
        new(code, "invalid_api_usage", message, new JsonObject { ["reason"] = reason, ["message"] = message });

    public static ApiException State(string reason, string message, JsonObject links = null)
    {
        var error = new JsonObject { ["reason"] = reason, ["message"] = message };
        if (links != null)
            error["links"] = links;
        return new ApiException(422, "invalid_state", message, error);
    }

    public static ApiException Invalid(string pointer, string message)
    {
        var field = pointer[(pointer.LastIndexOf('/') + 1)..];
        return new ApiException(422, "validation_failed", "Validation failed",
            new JsonObject { ["field"] = field, ["message"] = message, ["request_pointer"] = pointer });
    }

    public static ApiException NotFound() => Usage(404, "resource_not_found", "Resource not found");
}

public static class Json
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Text(this JsonNode node) => node.ToJsonString(Relaxed);

    public static string NewId(string prefix) =>
        prefix + "00" + string.Concat(Enumerable.Range(0, 10).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]));

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Str(JsonNode node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString();

    /// <summary>Reads an integer amount sent as a JSON number or numeric string; null when absent or not whole.</summary>
    public static long? Long(JsonNode node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<long>(out var number))
            return number;
        if (value.TryGetValue<decimal>(out var dec) && dec == decimal.Truncate(dec))
            return (long)dec;
        return value.TryGetValue<string>(out var text) && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    public static JsonObject Clone(JsonNode node) => node?.DeepClone() as JsonObject;

    /// <summary>Checks metadata as GoCardless does: up to 3 string pairs, keys up to 50 and values up to 500 characters.</summary>
    public static JsonObject Metadata(JsonNode node, string pointer)
    {
        if (node == null)
            return new JsonObject();
        if (node is not JsonObject map || map.Count > 3)
            throw ApiException.Invalid(pointer, "must be an object with at most 3 keys");
        foreach (var (key, value) in map)
            if (key.Length > 50 || value is not JsonValue v || !v.TryGetValue<string>(out var text) || text.Length > 500)
                throw ApiException.Invalid(pointer, "keys must be up to 50 characters and values strings of up to 500 characters");
        return Clone(map);
    }
}

/// <summary>Posts event batches, in order and off the request path, to the configured webhook URL.</summary>
public class WebhookSender
{
    private readonly Channel<(DateTime due, string body)> _queue = Channel.CreateUnbounded<(DateTime, string)>();
    private readonly Settings _settings;
    private readonly IHttpClientFactory _clients;
    private readonly ILogger<WebhookSender> _logger;

    public WebhookSender(Settings settings, IHttpClientFactory clients, ILogger<WebhookSender> logger)
    {
        (_settings, _clients, _logger) = (settings, clients, logger);
        _ = Task.Run(RunAsync);
    }

    public static string Sign(string secret, string body) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    public void Enqueue(IEnumerable<JsonObject> events)
    {
        var body = new JsonObject { ["events"] = new JsonArray(events.Select(e => (JsonNode)e.DeepClone()).ToArray()) }.Text();
        _queue.Writer.TryWrite((DateTime.UtcNow.AddMilliseconds(_settings.WebhookDelayMs), body));
    }

    private async Task RunAsync()
    {
        await foreach (var (due, body) in _queue.Reader.ReadAllAsync())
        {
            if (string.IsNullOrWhiteSpace(_settings.WebhookUrl))
                continue;
            var wait = due - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _settings.WebhookUrl)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                request.Headers.TryAddWithoutValidation("Webhook-Signature", Sign(_settings.WebhookSecret, body));
                request.Headers.TryAddWithoutValidation("Origin", "https://api-sandbox.gocardless.com");
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var response = await _clients.CreateClient().SendAsync(request, timeout.Token);
                // Any answer, including an error status, counts as delivered, and the batch is
                // never sent again, unlike GoCardless, which retries webhooks that do not get a
                // success response.
                _logger.LogInformation("Webhook to {Url}: {Status} ({Bytes} bytes)", _settings.WebhookUrl, (int)response.StatusCode, body.Length);
            }
            catch (Exception exception)
            {
                // A timeout or connection error is only logged and the batch is dropped with no
                // retry.
                _logger.LogWarning("Webhook to {Url} failed: {Message}", _settings.WebhookUrl, exception.Message);
            }
        }
    }
}
