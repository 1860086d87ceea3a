/*
 * Manually refreshes the transactions of one order and reports a line for each. Only the first ten
 * transactions are handled. Non-final transactions are refreshed from the gateway first. Refunds
 * are then reconciled when the payment is confirmed, paid out or already has refunds. Success
 * turns false when any refresh or refund step is busy or fails. The messages are still returned.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    public virtual async Task<(bool Success, IList<string> Messages)> RefreshOrderAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        List<string> messages = [];

        IList<GoCardlessTransaction> transactions = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
        // An order with no transactions counts as success, with only an informational message.
        if (!transactions.Any())
        {
            messages.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Manual.NoTransactions"));
            return (true, messages);
        }

        bool success = true;
        // Refunds are loaded once, before the loop, and are used only to decide whether refund
        // reconciliation runs for each transaction.
        IList<GoCardlessRefund> refunds = await _transactionService.GetRefundsByOrderIdAsync(order.Id);

        foreach (GoCardlessTransaction row in transactions.Take(10))
        {
            // Final transactions skip the gateway refresh but still get the refund check and a
            // status line.
            if (!row.IsFinal)
            {
                GoCardlessProcessOutcome outcome = await RefreshTransactionAsync(row, "RefreshOrder", GoCardlessDefaults.QueryTimeoutSeconds, null);

                // A busy or failed refresh adds its message and skips both the refund check and
                // the status line for that transaction.
                if (outcome.Busy)
                {
                    success = false;
                    messages.Add(row.Reference + ": busy");
                    continue;
                }

                if (outcome.QueryFailed)
                {
                    success = false;
                    messages.Add(row.Reference + ": " + string.Join(" ", outcome.Messages));
                    continue;
                }
            }

            // The refresh may have changed the stored transaction, so it is reloaded by ID instead
            // of using the row.
            GoCardlessTransaction? transaction = await _transactionService.GetTransactionByIdAsync(row.Id);
            if (transaction is null)
                continue;

            // Refund reconciliation needs a payment ID, plus either a confirmed or paid-out status
            // or at least one refund already stored for this transaction.
            if (!string.IsNullOrWhiteSpace(transaction.PaymentId)
                && (transaction.Status == GoCardlessTransactionStatus.Confirmed
                    || transaction.Status == GoCardlessTransactionStatus.PaidOut
                    || refunds.Any(refund => refund.TransactionId == transaction.Id)))
            {
                var settings = await LoadSettingsAsync(transaction.StoreId);
                GoCardlessCredentials credentials = GetCredentials(settings, transaction.IsTest);

                if (credentials.IsComplete)
                {
                    GoCardlessProcessOutcome extra = await ProcessRefundsAsync(transaction, "RefreshOrder", credentials, GoCardlessDefaults.QueryTimeoutSeconds, 30000);
                    if (extra.Busy || extra.QueryFailed)
                    {
                        success = false;
                        messages.Add(
                            (transaction.Reference
                             + " "
                             + string.Join(" ", extra.Messages)).Trim());
                    }

                    // The transaction is reloaded after refund processing. If that returns null,
                    // the copy from before is kept.
                    transaction = await _transactionService.GetTransactionByIdAsync(row.Id) ?? transaction;
                }
            }

            string statusText = await _localizationService.GetLocalizedEnumAsync(transaction.Status);
            // The gateway's own status comes from the payment and falls back to the billing
            // request status. If both are blank, no parenthesised part is added to the line.
            string nativeStatus = string.IsNullOrWhiteSpace(transaction.PaymentStatus)
                ? transaction.BillingRequestStatus
                : transaction.PaymentStatus;

            messages.Add($"{transaction.Reference}: {statusText}{(string.IsNullOrWhiteSpace(nativeStatus) ? "" : $" ({nativeStatus})")}.");
        }

        return (success, messages);
    }
}
