/*
 * Declares the calls the plugin makes to the direct-debit payment service: billing requests, their
 * flows, payments, mandates, refunds, payment events and creditors. Every call takes the
 * credentials to use, so one client can serve live and test accounts. Create calls default to a
 * 30-second timeout, and reads and cancels default to 15 seconds.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public interface IGoCardlessApiClient
{
    /// <summary>
    /// Create calls take an idempotency key from the caller. A retried create should reuse the same
    /// key so the service can recognise it as the same request.
    /// </summary>
    Task<GoCardlessApiBillingRequest> CreateBillingRequestAsync(GoCardlessCredentials credentials, GoCardlessApiBillingRequestCreate request, string idempotencyKey, int timeoutSeconds = 30);
    /// <summary>
    /// The nullable result means a lookup by id may return null rather than a request.
    /// </summary>
    Task<GoCardlessApiBillingRequest?> GetBillingRequestAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);
    Task<GoCardlessApiBillingRequest?> CancelBillingRequestAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);

    Task<GoCardlessApiBillingRequestFlow> CreateBillingRequestFlowAsync(GoCardlessCredentials credentials, GoCardlessApiBillingRequestFlowCreate request, string idempotencyKey, int timeoutSeconds = 30);

    Task<GoCardlessApiPayment> CreatePaymentAsync(GoCardlessCredentials credentials, GoCardlessApiPaymentCreate request, string idempotencyKey, int timeoutSeconds = 30);
    Task<GoCardlessApiPayment?> GetPaymentAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);
    Task<GoCardlessApiPayment?> CancelPaymentAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);

    /// <summary>
    /// Mandates can only be read or cancelled through this client; it has no method to create one.
    /// </summary>
    Task<GoCardlessApiMandate?> GetMandateAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);
    Task<GoCardlessApiMandate?> CancelMandateAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);

    Task<GoCardlessApiRefund> CreateRefundAsync(GoCardlessCredentials credentials, GoCardlessApiRefundCreate request, string idempotencyKey, int timeoutSeconds = 30);
    Task<GoCardlessApiRefund?> GetRefundAsync(GoCardlessCredentials credentials, string id, int timeoutSeconds = 15);
    /// <summary>
    /// Refunds are listed by the payment they belong to, not by refund id.
    /// </summary>
    Task<IList<GoCardlessApiRefund>> ListRefundsAsync(GoCardlessCredentials credentials, string paymentId, int timeoutSeconds = 15);

    /// <summary>
    /// Returns the events recorded for one payment, looked up by payment id.
    /// </summary>
    Task<IList<GoCardlessApiEvent>> ListPaymentEventsAsync(GoCardlessCredentials credentials, string paymentId, int timeoutSeconds = 15);

    /// <summary>
    /// Takes no id, so the result depends only on the credentials passed.
    /// </summary>
    Task<IList<GoCardlessApiCreditor>> ListCreditorsAsync(GoCardlessCredentials credentials, int timeoutSeconds = 15);
}
