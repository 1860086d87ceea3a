using System.Net.Http.Headers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Low-level HTTP client for the GoCardless Pro REST API. It owns authentication headers,
/// idempotency, timeout, retry handling, and response serialization.
/// It does NOT know about nopCommerce objects: callers translate nop entities into API models
/// and call this client.
/// </summary>
public partial class GoCardlessApiClient : IGoCardlessApiClient
{
    #region Fields

    /// <summary>
    /// Settings used to serialize request bodies and to read resources out of responses.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        Formatting = Formatting.None
    };

    /// <summary>
    /// Settings used to parse raw JSON documents; dates are kept as strings.
    /// </summary>
    private static readonly JsonSerializerSettings ParseSettings = new JsonSerializerSettings
    {
        DateParseHandling = DateParseHandling.None
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the GoCardlessApiClient.
    /// </summary>
    /// <param name="httpClientFactory">The HTTP client factory responsible for creating 
    /// client instances used by the GoCardlessApiClient to communicate with the GoCardless API.</param>
    /// <param name="logger">The logger instance used to record error and warning messages during API interaction.</param>
    /// <param name="goCardlessPaymentSettings">The settings that control the client’s debug output behavior.</param>
    /// <param name="zendatraLogger">The plugin logger that receives debug messages.</param>
    public GoCardlessApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        GoCardlessPaymentSettings goCardlessPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _showDebugInfo = goCardlessPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Creates a new billing request and returns the created resource.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="request">The billing request payload.</param>
    /// <param name="idempotencyKey">Unique key required by GoCardless to avoid duplicates.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The created billing request.</returns>
    public virtual async Task<GoCardlessApiBillingRequest> CreateBillingRequestAsync(GoCardlessCredentials credentials, GoCardlessApiBillingRequestCreate request, string idempotencyKey, int timeoutSeconds = 30)
    {
        return await CreateEnvelopeAndVerifyAsync(credentials, GoCardlessDefaults.BillingRequestsPath, BillingRequestEnvelope, request, idempotencyKey, "creating a billing request", timeoutSeconds, id => GetBillingRequestAsync(credentials, id));
    }

    /// <summary>
    /// Retrieves a billing request by its identifier.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The unique identifier of the billing request.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The requested billing request.</returns>
    public virtual async Task<GoCardlessApiBillingRequest> GetBillingRequestAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await GetEnvelopeAsync<GoCardlessApiBillingRequest>(credentials, GoCardlessDefaults.BillingRequestPath, id, BillingRequestEnvelope, "reading a billing request " + id, timeoutSeconds);
    }

    /// <summary>
    /// Cancels an existing billing request.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The unique identifier of the billing request.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The cancelled billing request.</returns>
    public virtual async Task<GoCardlessApiBillingRequest> CancelBillingRequestAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await PostActionEnvelopeAsync<GoCardlessApiBillingRequest>(credentials, GoCardlessDefaults.BillingRequestCancelPath, id, BillingRequestEnvelope, "cancelling a billing request " + id, timeoutSeconds);
    }

    /// <summary>
    /// Creates a billing request flow and returns the created resource.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="request">The billing request flow payload.</param>
    /// <param name="idempotencyKey">Unique key required by GoCardless to avoid duplicates.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The created billing request flow.</returns>
    public virtual async Task<GoCardlessApiBillingRequestFlow> CreateBillingRequestFlowAsync(GoCardlessCredentials credentials, GoCardlessApiBillingRequestFlowCreate request, string idempotencyKey, int timeoutSeconds = 30)
    {
        var answer = await CreateEnvelopeAndVerifyAsync<GoCardlessApiBillingRequestFlow>(credentials, GoCardlessDefaults.BillingRequestFlowsPath, BillingRequestFlowEnvelope, request, idempotencyKey, "creating a billing request flow", timeoutSeconds, null);

        // The flow owns AuthorisationUrl — without it the consumer has nowhere to authorise, so fail loudly.
        if (string.IsNullOrWhiteSpace(answer.AuthorisationUrl))
            throw new GoCardlessException(0, "request error", "GoCardless returned a billing request flow without an authorisation_url.");

        return answer;
    }

    /// <summary>
    /// Creates a new payment and returns the created resource.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="request">The payment payload.</param>
    /// <param name="idempotencyKey">Unique key required by GoCardless to avoid duplicates.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The created payment.</returns>
    public virtual async Task<GoCardlessApiPayment> CreatePaymentAsync(GoCardlessCredentials credentials, GoCardlessApiPaymentCreate request, string idempotencyKey, int timeoutSeconds = 30)
    {
        return await CreateEnvelopeAndVerifyAsync(credentials, GoCardlessDefaults.PaymentsPath, PaymentEnvelope, request, idempotencyKey, "creating a payment", timeoutSeconds, id => GetPaymentAsync(credentials, id));
    }

    /// <summary>
    /// Retrieves a payment by its identifier.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The unique identifier of the payment.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The requested payment.</returns>
    public virtual async Task<GoCardlessApiPayment> GetPaymentAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await GetEnvelopeAsync<GoCardlessApiPayment>(credentials, GoCardlessDefaults.PaymentPath, id, PaymentEnvelope, "reading a payment " + id, timeoutSeconds);
    }

    /// <summary>
    /// Cancels an existing payment.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The unique identifier of the payment.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The cancelled payment.</returns>
    public virtual async Task<GoCardlessApiPayment> CancelPaymentAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await PostActionEnvelopeAsync<GoCardlessApiPayment>(credentials, GoCardlessDefaults.PaymentCancelPath, id, PaymentEnvelope, "cancelling a payment " + id, timeoutSeconds);
    }

    /// <summary>
    /// Retrieves a mandate by its identifier.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The mandate identifier.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The requested mandate.</returns>
    public virtual async Task<GoCardlessApiMandate> GetMandateAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await GetEnvelopeAsync<GoCardlessApiMandate>(credentials, GoCardlessDefaults.MandatePath, id, MandateEnvelope, "reading a mandate " + id, timeoutSeconds);
    }

    /// <summary>
    /// Cancels an active mandate.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The mandate identifier.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The cancelled mandate.</returns>
    public virtual async Task<GoCardlessApiMandate> CancelMandateAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await PostActionEnvelopeAsync<GoCardlessApiMandate>(credentials, GoCardlessDefaults.MandateCancelPath, id, MandateEnvelope, "cancelling a mandate " + id, timeoutSeconds);
    }

    /// <summary>
    /// Creates a refund and returns the created resource.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="request">The refund payload.</param>
    /// <param name="idempotencyKey">Unique key required by GoCardless to avoid duplicates.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The created refund.</returns>
    public virtual async Task<GoCardlessApiRefund> CreateRefundAsync(GoCardlessCredentials credentials, GoCardlessApiRefundCreate request, string idempotencyKey, int timeoutSeconds = 30)
    {
        return await CreateEnvelopeAndVerifyAsync(credentials, GoCardlessDefaults.RefundsPath, RefundEnvelope, request, idempotencyKey, "creating a refund", timeoutSeconds, id => GetRefundAsync(credentials, id));
    }

    /// <summary>
    /// Retrieves a refund by its identifier.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="id">The unique identifier of the refund.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The requested refund.</returns>
    public virtual async Task<GoCardlessApiRefund> GetRefundAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15)
    {
        return await GetEnvelopeAsync<GoCardlessApiRefund>(credentials, GoCardlessDefaults.RefundPath, id, RefundEnvelope, "reading a refund " + id, timeoutSeconds);
    }

    /// <summary>
    /// Lists the refunds recorded against the specified payment. GoCardless records one refund
    /// per partial refund and does not aggregate a payment total, so this is the way to
    /// work out how much of a payment has already been returned.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="paymentId">The unique identifier of the payment.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The refunds recorded against the payment (possibly empty, never null).</returns>
    public virtual async Task<IList<GoCardlessApiRefund>> ListRefundsAsync(GoCardlessCredentials credentials, string paymentId, int timeoutSeconds = 15)
    {
        EnsureComplete(credentials);

        var url = BuildUrl(credentials, GoCardlessDefaults.RefundsByPaymentPath, paymentId);
        return await ListPageAsync(credentials, url, "listing refunds of a payment " + paymentId, timeoutSeconds, (GoCardlessApiRefundList list) => list.Refunds);
    }

    /// <summary>
    /// Lists the events GoCardless has raised for the specified payment. GoCardless does not
    /// return these in chronological order, so the <c>created_at</c> timestamps are
    /// authoritative, not the position of a row in the list.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="paymentId">The unique identifier of the payment.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The events recorded against the payment (possibly empty, never null).</returns>
    public virtual async Task<IList<GoCardlessApiEvent>> ListPaymentEventsAsync(GoCardlessCredentials credentials, string paymentId, int timeoutSeconds = 15)
    {
        EnsureComplete(credentials);

        var url = BuildUrl(credentials, GoCardlessDefaults.EventsByPaymentPath, paymentId);
        return await ListPageAsync(credentials, url, "listing the events of a payment " + paymentId, timeoutSeconds, (GoCardlessApiEventList list) => list.Events);
    }

    /// <summary>
    /// Lists the creditors the access token can see. With a merchant token this is just the one
    /// account the token was raised against, but it is still a list on the wire.
    /// </summary>
    /// <param name="credentials">GoCardless credentials used for authentication.</param>
    /// <param name="timeoutSeconds">Request timeout in seconds.</param>
    /// <returns>The creditors (possibly empty, never null).</returns>
    public virtual async Task<IList<GoCardlessApiCreditor>> ListCreditorsAsync(GoCardlessCredentials credentials, int timeoutSeconds = 15)
    {
        EnsureComplete(credentials);

        var url = BuildUrl(credentials, GoCardlessDefaults.CreditorsPath);
        return await ListPageAsync(credentials, url, "listing creditors", timeoutSeconds, (GoCardlessApiCreditorList list) => list.Creditors);
    }

    #endregion

}
