/*
 * Refreshes one stored GoCardless transaction from the gateway and applies the result locally.
 * Store settings give test or live credentials. The payment is then found either directly by its
 * payment ID or through the billing request. For the billing request path, the billing request is
 * processed under the transaction lock, and any payment it yields is captured by a closure for
 * reuse. The payment is mapped to a state, failure details are added, and the state is applied
 * under the lock. Missing refunds are reconciled only when the gateway reports more refunded than
 * the locally counted refunds.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    public async Task<GoCardlessProcessOutcome> ProcessTransactionAsync(GoCardlessTransaction transaction, string source, int timeoutSeconds, GoCardlessApiEvent trigger, int lockWaitMs)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var outcome = new GoCardlessProcessOutcome
        {
            Transaction = transaction,
            State = GoCardlessState.Unknown
        };

        // Settings are per store, and IsTest picks test or live credentials from them, so the same
        // store can hold two credential sets.
        var settings = await LoadSettingsAsync(transaction.StoreId);
        var credentials = GetCredentials(settings, transaction.IsTest);
        if (!credentials.IsComplete)
        {
            // QueryFailed lets callers such as event processing defer and retry instead of
            // treating the transaction as processed.
            outcome.QueryFailed = true;
            outcome.Messages.Add($"GoCardless transaction {transaction.Reference} ({DescribeEnvironment(transaction)}) has no configured credentials.");
            return outcome;
        }

        GoCardlessApiPayment? payment = null;
        // Without a payment ID, the billing request is the only way to reach the payment. With
        // neither ID, the outcome is returned with state Unknown and no failure flag.
        if (string.IsNullOrWhiteSpace(transaction.PaymentId))
        {
            if (string.IsNullOrWhiteSpace(transaction.BillingRequestId))
                return outcome;

            GoCardlessApiBillingRequest billingRequest;
            try
            {
                billingRequest = await _apiClient.GetBillingRequestAsync(credentials, transaction.BillingRequestId, timeoutSeconds);
            }
            catch (GoCardlessException ex)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"GoCardless {source} failed for transaction {transaction.Reference}, billing request {transaction.BillingRequestId}: {ex.Describe()}");

                return WithQueryFailure(outcome, ex);
            }

            // The billing request is applied under the transaction lock. The closure stores the
            // payment it returns, so the GetPaymentAsync call below is skipped when one was
            // already obtained.
            var result = await ProcessTransactionAsync(
                transaction,
                source,
                lockWaitMs,
                async () =>
                {
                    var reconciled = await ProcessBillingRequestAsync(transaction.Id, billingRequest, source, settings, credentials, timeoutSeconds);
                    payment = reconciled.ApiPayment;
                    return reconciled.Outcome;
                });

            // The inner result is returned as is when the lock was busy, the query failed, or the
            // billing request has not yet produced a payment ID. In that case nothing more can be
            // checked.
            if (result.Busy || result.QueryFailed || result.Transaction == null || string.IsNullOrWhiteSpace(result.Transaction.PaymentId))
                return result;

            // The refreshed transaction carries the payment ID set by billing request processing,
            // and every later step reads from it.
            transaction = result.Transaction;
            outcome.Transaction = transaction;

        }

        // The payment is still null when the transaction already had a payment ID, or when billing
        // request processing did not return a payment.
        if (payment == null)
        {
            try
            {
                payment = await _apiClient.GetPaymentAsync(credentials, transaction.PaymentId, timeoutSeconds);
            }
            catch (GoCardlessException ex)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"GoCardless {source} failed for transaction {transaction.Reference}, payment {transaction.PaymentId}: {ex.Describe()}");

                return WithQueryFailure(outcome, ex);
            }
        }

        var state = GoCardlessStateMapper.FromPayment(payment);

        // The triggering event is passed along so failure details can come from it without another
        // API call.
        await EnsureEventDetailsAsync(credentials, state, trigger, transaction, timeoutSeconds);

        if (_showDebugInfo)
        {
            await LogDebugAsync($"GoCardless {source} processed for transaction {transaction.Reference}, payment {state.PaymentId}, status {state.Status}, state {state.State}, amount {FormatMinor(state.AmountMinor, state.CurrencyCode)}, refunded {state.AmountRefundedMinor}, charge date {state.ChargeDate:yyyy-MM-dd}.");
        }

        var post = await ProcessTransactionAsync(transaction, source, lockWaitMs, () => ProcessPaymentAsync(transaction.Id, state, source));
        // A mismatch or busy lock returns before the refund check, so refunds are reconciled only
        // after the payment state has been applied.
        if (post.Busy || post.Mismatch || post.Transaction == null)
            return post;

        //The gateway reports more refunded than the refunds recorded here,
        //so the missing refunds are recorded.
        var knownRefundMinor = (await _transactionService.GetRefundsByTransactionIdAsync(transaction.Id)).Where(r => r.IsCounted).Sum(r => r.AmountMinor);
        // Only refunds flagged IsCounted are summed. For example, if the gateway reports 1500
        // refunded and counted local refunds total 1000, ProcessRefundsAsync runs. At 1000 or less
        // it does not.
        if (state.AmountRefundedMinor > knownRefundMinor)
        {
            var reconcileResult = await ProcessRefundsAsync(
                post.Transaction,
                source,
                credentials,
                timeoutSeconds,
                lockWaitMs);

            // The payment update has already been saved, so its outcome is kept. The refund step's
            // failure flags, rate limit flag and messages are copied onto it so the caller
            // retries.
            if (reconcileResult.QueryFailed || reconcileResult.Busy)
            {
                post.QueryFailed = reconcileResult.QueryFailed;
                post.Busy = reconcileResult.Busy;
                post.RateLimited = reconcileResult.RateLimited;

                foreach (var message in reconcileResult.Messages)
                    post.Messages.Add(message);

                return post;
            }

            // A null transaction or order from refund reconciliation keeps the values from the
            // payment step.
            post.Transaction = reconcileResult.Transaction ?? post.Transaction;
            post.Order = reconcileResult.Order ?? post.Order;
        }
            
        return post;
    }
}
