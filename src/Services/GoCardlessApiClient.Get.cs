using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessApiClient
{
    #region Constants

    // GoCardless wraps a single resource under its plural name, for requests and answers alike.
    private const string BillingRequestEnvelope = "billing_requests";
    private const string BillingRequestFlowEnvelope = "billing_request_flows";
    private const string PaymentEnvelope = "payments";
    private const string MandateEnvelope = "mandates";
    private const string RefundEnvelope = "refunds";

    #endregion

    #region Methods

    /// <summary>
    /// Sends a GET and retries it once after a short pause when sending failed or GoCardless
    /// answered with a 5xx, or after the Retry-After time of a 429 when that is at most
    /// <see cref="GoCardlessDefaults.RateLimitMaxDelaySeconds"/> away. A call with a timeout of
    /// <see cref="GoCardlessDefaults.NoRetryTimeoutSeconds"/> or less has no time to spare and is sent once.
    /// </summary>
    private async Task<AnswerHttp> GetWithRetryAsync(string url, GoCardlessCredentials credentials, int timeoutSeconds)
    {
        EnsureComplete(credentials);

        if (timeoutSeconds <= GoCardlessDefaults.NoRetryTimeoutSeconds)
            return await SendJsonRequestAsync(HttpMethod.Get, url, credentials, null, null, timeoutSeconds);

        AnswerHttp answer;

        try
        {
            answer = await SendJsonRequestAsync(HttpMethod.Get, url, credentials, null, null, timeoutSeconds);
        }
        catch (GoCardlessException)
        {
            await Task.Delay(500);
            return await SendJsonRequestAsync(HttpMethod.Get, url, credentials, null, null, timeoutSeconds);
        }

        if (answer.HttpStatusCode == 429)
        {
            if (answer.RetryAfter is null)
                return answer;

            var delay = answer.RetryAfter.Value - DateTimeOffset.UtcNow;

            if (delay > TimeSpan.FromSeconds(GoCardlessDefaults.RateLimitMaxDelaySeconds))
                return answer;

            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);

            answer = await SendJsonRequestAsync(HttpMethod.Get, url, credentials, null, null, timeoutSeconds);
        }
        else if (answer.HttpStatusCode >= 500)
        {
            await Task.Delay(500);
            answer = await SendJsonRequestAsync(HttpMethod.Get, url, credentials, null, null, timeoutSeconds);
        }

        return answer;
    }

    #endregion
}
