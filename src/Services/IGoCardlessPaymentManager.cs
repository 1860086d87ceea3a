/*
 * Declares the order-level payment operations for the plugin. It loads per-store settings, and an
 * isTest flag picks between live and test credentials and webhook secrets. It creates, abandons
 * and refreshes payment attempts, and applies service state or groups of stored webhook events to
 * transactions. It also reconciles, refunds through nopCommerce's RefundPaymentRequest and
 * RefundPaymentResult, and writes order notes.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public interface IGoCardlessPaymentManager
{
    Task<GoCardlessPaymentSettings> LoadSettingsAsync(int storeId);

    bool IsConfigured(GoCardlessPaymentSettings settings);

    /// <summary>
    /// The same isTest flag picks the webhook secret below, so credentials and secret should be
    /// chosen with matching values.
    /// </summary>
    GoCardlessCredentials GetCredentials(GoCardlessPaymentSettings settings, bool isTest);

    string GetWebhookSecret(GoCardlessPaymentSettings settings, bool isTest);

    string GetWebhookUrl(string storeUrl);

    Task<IList<GoCardlessWebhookSecret>> GetWebhookSecretsAsync();

    Task<bool> IsAvailableAsync(GoCardlessPaymentSettings settings);

    Task<GoCardlessCharge> GetChargeAsync(Order order, GoCardlessPaymentSettings settings);

    /// <summary>
    /// The caller passes URL building as a delegate that takes two strings and returns a string, so
    /// this contract does not depend on how store URLs are formed.
    /// </summary>
    Task<GoCardlessTransaction> CreateAttemptAsync(Order order, Func<string, string, string> buildReturnUrl);

    Task<bool> CanRetryAsync(Order order);

    Task<GoCardlessCancelResult> AbandonAttemptAsync(GoCardlessTransaction transaction, string source, bool byCustomer);

    /// <summary>
    /// Timeout defaults to 15 seconds, and the trigger event is optional; it defaults to null when
    /// no event started the refresh.
    /// </summary>
    Task<GoCardlessProcessOutcome> RefreshTransactionAsync(GoCardlessTransaction transaction, string source, int timeoutSeconds = 15, GoCardlessApiEvent? trigger = null);

    Task<GoCardlessProcessOutcome> ProcessStateAsync(GoCardlessTransaction transaction, GoCardlessPaymentState state, string source);

    /// <summary>
    /// Takes a group of stored event rows with the store ids they may belong to. The result pairs a
    /// status with a rate-limited flag.
    /// </summary>
    Task<(GoCardlessEventResult Result, bool IsRateLimited)> ProcessEventGroupAsync(IList<GoCardlessEvent> rows, IList<int> storeIds, bool inline);

    Task ReconcileAsync();

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    Task CancelOpenPaymentsAsync(Order order);

    Task<IList<(string Type, string Message)>> TestConnectionAsync(GoCardlessPaymentSettings settings);

    Task<(bool Success, IList<string> Messages)> RefreshOrderAsync(Order order);

    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);

    /// <summary>
    /// Values for the resource text follow the key as a params array.
    /// </summary>
    Task AddCustomerNoteAsync(Order order, string resourceKey, params object[] args);

    Task AddPaymentFailedNoteAsync(Order order);
}
