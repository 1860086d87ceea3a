using System.Globalization;
using System.Net.Http.Headers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessApiClient
{
    #region Methods

    /// <summary>
    /// Executes an HTTP request against the GoCardless API with the configured headers
    /// and returns the status code, body, and request id.
    /// </summary>
    /// <param name="method">The HTTP method to use (GET, POST, etc.).</param>
    /// <param name="url">The target GoCardless API URL.</param>
    /// <param name="credentials">GoCardless credentials — access token, target environment, API version, user agent.</param>
    /// <param name="json">The JSON request body. Only used for POST and ignored for other methods. Defaults to an empty JSON object when not provided.</param>
    /// <param name="idempotencyKey">A unique key sent through the Idempotency-Key header. GoCardless uses it to deduplicate create calls, so retrying the same call with the same key avoids creating a resource twice.</param>
    /// <param name="timeoutSeconds">The request timeout in seconds (default = 30).</param>
    /// <returns>An AnswerHttp object containing the HTTP status code and response body.</returns>
    private async Task<AnswerHttp> SendJsonRequestAsync(
        HttpMethod method,
        string url,
        GoCardlessCredentials credentials,
        string json = null,
        string idempotencyKey = null,
        int timeoutSeconds = 30)
    {
        var isPost = method == HttpMethod.Post;

        if (_showDebugInfo)
            await LogAsync($"GoCardless. Sending {method} request to: {url}, Token starts with: {GoCardlessTextHelper.Mask(credentials.AccessToken)}"
                + (string.IsNullOrEmpty(idempotencyKey) ? "" : $"{Environment.NewLine}Idempotency-Key: {idempotencyKey}")
                + (isPost ? $"{Environment.NewLine}{GoCardlessLogSanitizer.Sanitize(json)}" : ""));

        try
        {
            var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

            using var requestMsg = new HttpRequestMessage(method, url)
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken.Trim())
                }
            };

            requestMsg.Headers.TryAddWithoutValidation(GoCardlessDefaults.ApiVersionHeader, GoCardlessDefaults.ApiVersion);
            requestMsg.Headers.TryAddWithoutValidation("Accept", "application/json");
            requestMsg.Headers.TryAddWithoutValidation("User-Agent", GoCardlessDefaults.UserAgent);

            // Idempotency-Key is about safely retrying a failed or expired request; GoCardless
            // returns cached results for repeat requests within its retention window.
            if (!string.IsNullOrEmpty(idempotencyKey))
                requestMsg.Headers.TryAddWithoutValidation(GoCardlessDefaults.IdempotencyKeyHeader, idempotencyKey);

            if (isPost)
                requestMsg.Content = new StringContent(json ?? "{}", System.Text.Encoding.UTF8, "application/json");

            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)));
            using var response = await httpClient.SendAsync(requestMsg, cancellationTokenSource.Token);

            var body = response.Content != null
                ? await response.Content.ReadAsStringAsync(cancellationTokenSource.Token)
                : "";

            response.Headers.TryGetValues(GoCardlessDefaults.RequestIdHeader, out var requestIds);

            var answer = new AnswerHttp
            {
                HttpStatusCode = (int)response.StatusCode,
                Body = body,
                RequestId = requestIds?.FirstOrDefault(),
                RetryAfter = ParseRetryAfter(response)
            };

            if (_showDebugInfo)
                await LogAsync($"GoCardless. Obtained answer ({method} Request to {url}): {answer.HttpStatusCode}, Request ID: {answer.RequestId}{Environment.NewLine}{LogBody(GoCardlessLogSanitizer.Sanitize(answer.Body))}");

            return answer;
        }
        catch (Exception ex)
        {
            var reason = ex is OperationCanceledException
                ? $"Timeout ({timeoutSeconds} seconds) exceeded while sending request."
                : "Error while sending request: " + ex.Message;

            if (_showDebugInfo)
                await LogAsync($"GoCardless. Error ({method} Request to {url}): {reason}");

            throw new GoCardlessException(reason, ex);
        }
    }

    /// <summary>
    /// Sends a POST and retries it once after a short pause when sending failed or GoCardless
    /// answered with a 5xx. The Idempotency-Key makes the second attempt a no-op on their side.
    /// </summary>
    private async Task<AnswerHttp> PostWithRetryAsync(
        string url,
        GoCardlessCredentials credentials,
        string json,
        string idempotencyKey,
        int timeoutSeconds)
    {
        EnsureComplete(credentials);

        AnswerHttp answer;

        try
        {
            answer = await SendJsonRequestAsync(HttpMethod.Post, url, credentials, json, idempotencyKey, timeoutSeconds);
        }
        catch (GoCardlessException)
        {
            await Task.Delay(500);
            return await SendJsonRequestAsync(HttpMethod.Post, url, credentials, json, idempotencyKey, timeoutSeconds);
        }

        if (answer.HttpStatusCode >= 500)
        {
            await Task.Delay(500);
            answer = await SendJsonRequestAsync(HttpMethod.Post, url, credentials, json, idempotencyKey, timeoutSeconds);
        }

        return answer;
    }

    /// <summary>
    /// Converts a non-success answer into a <see cref="GoCardlessException"/>.
    /// </summary>
    /// <param name="answer">The raw HTTP answer.</param>
    /// <param name="operation">Which method failed, e.g. "creating a billing request flow" — makes admin-log entries findable.</param>
    private async Task<GoCardlessException> AnswerErrorAsync(AnswerHttp answer, string operation)
    {
        var error = ParseError(answer.HttpStatusCode, answer.Body, answer.RequestId);

        // A 404 is a logic error (an unknown resource id), not an outage. Only genuine
        // 4xx/5xx failures go to the admin log; "not found" stays out of it.
        if (answer.HttpStatusCode != 404)
        {
            var message = $"GoCardless {operation} failed: {error.Describe()}";

            if (answer.HttpStatusCode >= 500)
                await _logger.ErrorAsync(message);
            else
                await _logger.WarningAsync(message);
        }

        return error;
    }

    /// <summary>
    /// Serializes a create-style body with its envelope key, so the request body is built in
    /// exactly one place.
    /// </summary>
    public static string SerializeBody(string envelope, object request)
    {
        return JsonConvert.SerializeObject(
            new Dictionary<string, object> { { envelope, request } },
            SerializerSettings);
    }

    /// <summary>
    /// Parses a JSON document into a <see cref="JToken"/> without converting dates; a null input
    /// is treated as empty.
    /// </summary>
    public static JToken ParseJson(string json)
    {
        return JsonConvert.DeserializeObject<JToken>(json ?? "", ParseSettings);
    }

    /// <summary>
    /// Reads a resource out of its GoCardless envelope: a blank body, a body that is not a JSON
    /// object, or a missing or null envelope key yields null.
    /// </summary>
    public static T ReadEnvelope<T>(string body, string envelope) where T : class
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        var root = ParseJson(body) as JObject;

        if (root == null)
            return null;

        var resource = root[envelope];

        if (resource == null || resource.Type == JTokenType.Null)
            return null;

        return resource.ToObject<T>(JsonSerializer.Create(SerializerSettings));
    }

    /// <summary>
    /// Parses a GoCardless error body into a <see cref="GoCardlessException"/>. Public so the
    /// non-trivial parsing can be verified without an HTTP round trip.
    /// </summary>
    public static GoCardlessException ParseError(int status, string body, string requestId)
    {
        GoCardlessApiError error = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                error = JsonConvert.DeserializeObject<GoCardlessApiErrorEnvelope>(body, SerializerSettings)?.Error;
            }
            catch
            {
                // The body was not valid GoCardless error JSON (a proxy error, an HTML page, etc.).
                // Fall through to the status-only exception below.
                error = null;
            }
        }

        return new GoCardlessException(
            status,
            error?.Type,
            !string.IsNullOrWhiteSpace(error?.Message) ? error.Message.Trim() : ("Request failed with status " + status),
            error?.Errors,
            !string.IsNullOrWhiteSpace(error?.RequestId) ? error.RequestId : requestId);
    }

    /// <summary>
    /// Logs a diagnostic message when debug info is enabled.
    /// </summary>
    /// <param name="message">The message to log.</param>
    private async Task LogAsync(string message)
    {
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Shortens a response body for logging. Raw GoCardless bodies are never written to the
    /// admin logger — bodies are only logged when show-debug is on, and then only capped and
    /// passed through <see cref="GoCardlessLogSanitizer"/>.
    /// </summary>
    private static string LogBody(string body)
    {
        if (string.IsNullOrEmpty(body))
            return body;

        return body.Length > GoCardlessDefaults.LogBodyMaxLength
            ? body.Substring(0, GoCardlessDefaults.LogBodyMaxLength) + "...[truncated]"
            : body;
    }

    /// <summary>
    /// Throws when the credentials are missing or incomplete.
    /// </summary>
    private static void EnsureComplete(GoCardlessCredentials credentials)
    {
        if (credentials == null || !credentials.IsComplete)
            throw new GoCardlessException(401, "invalid request", "Missing GoCardless credentials (Access Token)");
    }

    /// <summary>
    /// Combines the environment base URL with a path template, substituting any IDs as escaped
    /// URI segments, so unexpected characters cannot be injected into the URL.
    /// </summary>
    /// <param name="credentials">GoCardless credentials — the base URL comes from the environment.</param>
    /// <param name="pathTemplate">A path template such as <c>GoCardlessDefaults.PaymentPath</c>.</param>
    /// <param name="ids">The IDs to substitute into the "{0}", "{1}", ... placeholders in order.</param>
    private static string BuildUrl(GoCardlessCredentials credentials, string pathTemplate, params string[] ids)
    {
        var escapedIds = ids.Select(id => Uri.EscapeDataString((id ?? "").Trim())).Cast<object>().ToArray();
        var path = escapedIds.Length > 0 ? string.Format(CultureInfo.InvariantCulture, pathTemplate, escapedIds) : pathTemplate;

        return credentials.BaseUrl.TrimEnd('/') + path;
    }

    /// <summary>
    /// Performs a GET that returns an enveloped JSON resource of type <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The expected resource type.</typeparam>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="path">API path that will be combined with the base URL.</param>
    /// <param name="id">The identifier of the resource to retrieve.</param>
    /// <param name="envelope">The envelope key GoCardless wraps this resource in (e.g. "payments").</param>
    /// <param name="operation">Human-readable description of the operation, used in error messages.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    private async Task<T> GetEnvelopeAsync<T>(GoCardlessCredentials credentials, string path, string id, string envelope, string operation, int timeoutSeconds) where T : class
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new GoCardlessException(0, "invalid id", operation + ": missing GoCardless resource id.");

        var url = BuildUrl(credentials, path, id);
        var answer = await GetWithRetryAsync(url, credentials, timeoutSeconds);

        if (!answer.IsSuccessful)
            throw await AnswerErrorAsync(answer, operation);

        return DeserializeEnvelope<T>(answer, envelope, operation);
    }

    /// <summary>
    /// Performs a POST to a resource action path, e.g. <c>/actions/cancel</c>.
    /// </summary>
    private async Task<T> PostActionEnvelopeAsync<T>(GoCardlessCredentials credentials, string path, string id, string envelope, string operation, int timeoutSeconds) where T : class
    {
        EnsureComplete(credentials);

        if (string.IsNullOrWhiteSpace(id))
            throw new GoCardlessException(0, "invalid id", operation + ": missing GoCardless resource id.");

        var url = BuildUrl(credentials, path, id);

        var answer = await SendJsonRequestAsync(HttpMethod.Post, url, credentials, "{}", null, timeoutSeconds);

        if (!answer.IsSuccessful)
            throw await AnswerErrorAsync(answer, operation);

        // The action itself succeeded, so an unexpected answer shape yields null rather than an exception.
        try
        {
            return ReadEnvelope<T>(answer.Body, envelope);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Performs the create round trip for a POST to a parent collection whose answer is one
    /// envelope holding the created resource. On an idempotency conflict the existing resource
    /// is read through <paramref name="getConflicting"/>, when given.
    /// </summary>
    private async Task<T> CreateEnvelopeAndVerifyAsync<T>(GoCardlessCredentials credentials, string path, string envelope, object request, string idempotencyKey, string operation, int timeoutSeconds, Func<string, Task<T>> getConflicting) where T : class
    {
        EnsureComplete(credentials);
        ArgumentNullException.ThrowIfNull(request);

        var json = SerializeBody(envelope, request);

        var answer = await PostWithRetryAsync(BuildUrl(credentials, path), credentials, json, idempotencyKey, timeoutSeconds);

        if (answer.IsSuccessful)
            return DeserializeEnvelope<T>(answer, envelope, operation);

        var error = ParseError(answer.HttpStatusCode, answer.Body, answer.RequestId);

        if (error.IsIdempotentConflict && getConflicting != null)
        {
            var conflicting = error.ConflictingResourceId;

            if (!string.IsNullOrWhiteSpace(conflicting))
            {
                // GoCardless names the conflicting resource in conflicting_resource_id.
                if (_showDebugInfo)
                    await LogAsync($"GoCardless. {operation} hit an idempotency conflict (Key '{idempotencyKey}'). Key points to existing resource {conflicting}.");

                return await getConflicting(conflicting);
            }
        }

        throw await AnswerErrorAsync(answer, operation);
    }

    /// <summary>
    /// Reads one page of a GoCardless list endpoint.
    /// </summary>
    /// <typeparam name="T">The element type.</typeparam>
    /// <typeparam name="TList">The deserialized list envelope.</typeparam>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="url">The page URL.</param>
    /// <param name="operation">Human-readable description, used in error messages.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <param name="select">Picks the element list out of the envelope.</param>
    private async Task<IList<T>> ListPageAsync<T, TList>(GoCardlessCredentials credentials, string url, string operation, int timeoutSeconds, Func<TList, IList<T>> select) where TList : class
    {
        var answer = await GetWithRetryAsync(url, credentials, timeoutSeconds);

        if (!answer.IsSuccessful)
            throw await AnswerErrorAsync(answer, operation);

        TList envelope;

        try
        {
            envelope = string.IsNullOrWhiteSpace(answer.Body) ? null : JsonConvert.DeserializeObject<TList>(answer.Body, SerializerSettings);
        }
        catch (Exception ex)
        {
            throw new GoCardlessException(answer.HttpStatusCode, "conflict", $"{operation}: GoCardless returned unreadable JSON ({ex.Message}).", null, answer.RequestId);
        }

        return (envelope == null ? null : select(envelope)) ?? new List<T>();
    }

    /// <summary>
    /// Deserializes a GoCardless envelope resource out of the response body and throws when the
    /// body is unreadable or holds no resource under the envelope key.
    /// </summary>
    /// <typeparam name="T">The target resource type.</typeparam>
    /// <param name="answer">The raw HTTP answer.</param>
    /// <param name="envelope">The envelope key (e.g. "billing_requests").</param>
    /// <param name="operation">Human-readable description, used in error messages.</param>
    private static T DeserializeEnvelope<T>(AnswerHttp answer, string envelope, string operation) where T : class
    {
        T resource;

        try
        {
            resource = ReadEnvelope<T>(answer.Body, envelope);
        }
        catch (Exception ex)
        {
            throw new GoCardlessException(answer.HttpStatusCode, "conflict", $"{operation}: GoCardless returned unreadable JSON ({ex.Message}).", null, answer.RequestId);
        }

        if (resource == null)
            throw new GoCardlessException(answer.HttpStatusCode, "conflict", $"{operation}: GoCardless returned no '{envelope}' resource.", null, answer.RequestId);

        return resource;
    }
    
    #endregion

    #region Nested classes

    /// <summary>
    /// The raw result of one HTTP call to GoCardless.
    /// </summary>
    private sealed class AnswerHttp
    {
        public int HttpStatusCode { get; set; }

        public string Body { get; set; }

        public string RequestId { get; set; }

        public DateTimeOffset? RetryAfter { get; set; }

        public bool IsSuccessful => HttpStatusCode >= 200 && HttpStatusCode < 300;
    }

    #endregion

}
