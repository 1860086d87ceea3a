/*
 * Decides when a transaction is polled again and whether its payment flow has expired. The
 * refresh, abandon and state-update entry points run inside ProcessTransactionAsync, so each
 * touches the transaction only while its order is locked. AbandonAttemptAsync reports its result
 * through a variable that the locked callback sets.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    /// <summary>
    /// Returns null, meaning no further scheduled check, once the transaction is older than
    /// TransactionMaxAgeDays or its status has no rule here. Intervals back off with CheckCount: a
    /// Created transaction with CheckCount 7 is next checked in 10 minutes, and one with CheckCount
    /// 16 in 2 hours.
    /// </summary>
    private static DateTime? GetNextCheck(GoCardlessTransaction transaction, DateTime now)
    {
        if (transaction.CreatedOnUtc < now.AddDays(-GoCardlessDefaults.TransactionMaxAgeDays))
            return null;

        // Fulfilled is checked every minute until an hour after FulfilledOnUtc (or while it is
        // unset), then every 30 minutes. A PaymentPending transaction that is not direct debit is
        // checked every minute for its first 10 checks, then every 15 minutes while it is under a
        // day old, then every 6 hours.
        return transaction.Status switch
        {
            GoCardlessTransactionStatus.Created => transaction.CheckCount <= 5
                ? now.AddMinutes(2)
                : transaction.CheckCount <= 15
                    ? now.AddMinutes(10)
                    : now.AddHours(2),
            GoCardlessTransactionStatus.Fulfilled => transaction.FulfilledOnUtc is not { } fulfilled || fulfilled > now.AddHours(-1)
                ? now.AddMinutes(1)
                : now.AddMinutes(30),
            GoCardlessTransactionStatus.PaymentPending => transaction.IsDirectDebit
                ? now.AddHours(6)
                : transaction.CheckCount <= 10
                    ? now.AddMinutes(1)
                    : transaction.CreatedOnUtc > now.AddDays(-1)
                        ? now.AddMinutes(15)
                        : now.AddHours(6),
            GoCardlessTransactionStatus.Confirmed => now.AddHours(12),
            _ => null
        };
    }

    private static bool IsFlowExpired(GoCardlessTransaction transaction, DateTime now)
    {
        // Without a stored expiry, the flow is taken to expire FlowLifetimeDays after creation,
        // and it only counts as expired once ExpiredGraceHours have passed beyond that.
        var expiresOn = transaction.FlowExpiresOnUtc ?? transaction.CreatedOnUtc.AddDays(GoCardlessDefaults.FlowLifetimeDays);

        return now > expiresOn.AddHours(GoCardlessDefaults.ExpiredGraceHours);
    }

    /// <summary>
    /// Marks the given outcome as a failed query, copies the rate-limit flag, adds the exception's
    /// description and returns the same instance.
    /// </summary>
    private static GoCardlessProcessOutcome WithQueryFailure(GoCardlessProcessOutcome outcome, GoCardlessException exception)
    {
        outcome.QueryFailed = true;
        outcome.RateLimited = exception.IsRateLimited;
        outcome.Messages.Add(DescribeException(exception));
        return outcome;
    }

    public virtual async Task<GoCardlessProcessOutcome> RefreshTransactionAsync(GoCardlessTransaction transaction,
        string source, int timeoutSeconds = 15, GoCardlessApiEvent? trigger = null)
    {
        return await ProcessTransactionAsync(transaction, source, timeoutSeconds, trigger, 30000);
    }

    public virtual async Task<GoCardlessCancelResult> AbandonAttemptAsync(GoCardlessTransaction transaction, string source, bool byCustomer)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var result = GoCardlessCancelResult.NotOpen;

        // The callback re-reads the transaction inside the lock, so the status check sees any
        // change saved since the caller loaded it.
        var outcome = await ProcessTransactionAsync(transaction, source, 30000, async () =>
        {
            var current = await _transactionService.GetTransactionByIdAsync(transaction.Id);
            var rowOutcome = new GoCardlessProcessOutcome { Transaction = current };

            // Only a Created transaction with a billing request is cancelled; anything else leaves
            // the result at NotOpen.
            if (current is not null
                && current.Status == GoCardlessTransactionStatus.Created
                && !string.IsNullOrWhiteSpace(current.BillingRequestId))
            {
                var settings = await LoadSettingsAsync(current.StoreId);
                var credentials = GetCredentials(settings, current.IsTest);

                // Fails without calling GoCardless when the store's credentials for this
                // environment are incomplete.
                if (!credentials.IsComplete)
                {
                    result = GoCardlessCancelResult.Failed;
                    return rowOutcome;
                }

                var order = await _orderService.GetOrderByIdAsync(current.OrderId);
                rowOutcome.Order = order;

                try
                {
                    var sent = await _apiClient.CancelBillingRequestAsync(credentials, current.BillingRequestId, GoCardlessDefaults.ActionTimeoutSeconds);
                    // The status the API returns, or "cancelled" when it returns none, is cut to
                    // 30 characters. Clearing NextCheckOnUtc removes the transaction from
                    // scheduled polling.
                    current.BillingRequestStatus = Cut(sent?.Status ?? "cancelled", 30);
                    current.Status = GoCardlessTransactionStatus.Abandoned;
                    current.NextCheckOnUtc = null;
                    await UpdateTransactionAsync(current, DateTime.UtcNow);
                    result = GoCardlessCancelResult.Cancelled;

                    if (byCustomer)
                    {
                        await SaveOrderNoteAsync(order,
                            $"GoCardless payment attempt {current.Reference} (billing request {current.BillingRequestId}) was abandoned by the customer." + (order != null && order.PaymentStatus == PaymentStatus.Pending ? " The order is still awaiting payment." : ""),
                            false, false);

                        // The payment-failed note is added only for a customer abandon, and only
                        // when the order is still pending and GetOrderSkipReason gives no reason
                        // to skip it.
                        if (order != null && GetOrderSkipReason(order, current) == null
                            && order.PaymentStatus == PaymentStatus.Pending)
                        {
                            await AddPaymentFailedNoteAsync(order);
                        }
                    }
                    else
                    {
                        await SaveOrderNoteAsync(order,
                            $"GoCardless payment attempt {current.Reference} (billing request {current.BillingRequestId}) was superseded by a new attempt.",
                            false, false);
                    }
                }
                catch (GoCardlessException ex) when (ex.IsInvalidState)
                {
                    // The flow is already outside 'created': whatever reached
                    // that state (confirmation, an earlier cancel) must win.
                    result = GoCardlessCancelResult.Completed;

                    if (_showDebugInfo)
                    {
                        await LogDebugAsync(
                            $"GoCardless {source}: transaction {current.Reference} (billing request {current.BillingRequestId}) changed before it could be abandoned: {ex.Describe()}");
                    }
                }
                catch (GoCardlessException ex)
                {
                    result = GoCardlessCancelResult.Failed;
                    await _logger.WarningAsync(
                        $"GoCardless abandon failed for flow {current.BillingRequestId} (transaction {current.Reference}, order {current.OrderId}): {ex.Describe()}");
                }
            }

            return rowOutcome;
        });

        // When the outcome reports Busy, Failed is returned whatever result holds.
        return outcome.Busy ? GoCardlessCancelResult.Failed : result;
    }

    public virtual async Task<GoCardlessProcessOutcome> ProcessStateAsync(GoCardlessTransaction transaction,
        GoCardlessPaymentState state, string source)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(state);

        // Applies the payment state to the transaction, which is re-read by id under the order
        // lock, waiting up to 30000 ms for the lock.
        return await ProcessTransactionAsync(transaction, source, 30000, () =>
        {
            return ProcessPaymentAsync(transaction.Id, state, source);
        });
    }
}
