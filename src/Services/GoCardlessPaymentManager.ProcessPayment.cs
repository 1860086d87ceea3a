/*
 * Applies one parsed GoCardless payment state to a stored transaction and its order. It loads the
 * transaction and rejects events whose payment ID or reference don't match. It ignores unknown
 * states and checks currency and amount on success before copying provider fields onto the
 * transaction. A switch on the state then sets the transaction status and adds order, customer or
 * warning notes, and may mark the order paid. After the switch it reschedules the next check if
 * the status changed, saves the transaction and returns an outcome holding a freshly reloaded
 * order.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Represents the GoCardless payment manager
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Methods

    /// <summary>
    /// Processes a verified and parsed GoCardless webhook
    /// </summary>
    public async Task<GoCardlessProcessOutcome> ProcessPaymentAsync(int transactionId,
        GoCardlessPaymentState state,
        string source)
    {
        var transaction = await _transactionService.GetTransactionByIdAsync(transactionId);
        // The outcome always carries the incoming state, so callers can read it even on the early
        // returns below.
        var outcome = new GoCardlessProcessOutcome
        {
            Transaction = transaction,
            State = state.State
        };

        // With no transaction the outcome has a null Transaction and Order and no Mismatch flag,
        // and nothing is saved.
        if (transaction == null)
            return outcome;

        var order = await _orderService.GetOrderByIdAsync(transaction.OrderId);
        outcome.Order = order;

        var orderReference = transaction.Reference;
        var now = DateTime.UtcNow;

        // A transaction already linked to a payment accepts only events for that same payment ID,
        // and a non-blank event reference must equal the transaction reference. A blank PaymentId
        // lets the first event link itself. Nothing is saved on a mismatch.
        if ((!string.IsNullOrWhiteSpace(transaction.PaymentId) && !string.Equals(transaction.PaymentId, state.PaymentId, StringComparison.Ordinal))
            || (!string.IsNullOrWhiteSpace(state.Reference) && !string.Equals(state.Reference, orderReference, StringComparison.Ordinal)))
        {
            await _logger.WarningAsync($"GoCardless {source} event for unexpected payment {state.PaymentId} for order reference {state.Reference} with transaction reference {orderReference}. Existing linked payment is {transaction.PaymentId}.");
            outcome.Mismatch = true;
            return outcome;
        }

        // Unknown states are only logged; the transaction is neither changed nor saved.
        if (state.State == GoCardlessState.Unknown)
        {
            await _logger.WarningAsync($"GoCardless event for payment {state.PaymentId} and order reference {orderReference} has unknown status {state.Status}.");
            return outcome;
        }

        // For success states the currency is compared case-insensitively first, then the minor
        // amount exactly. For example, event EUR 1000 against transaction EUR 999 is an amount
        // mismatch. The note is saved while the status fields stay as they were, because copying
        // happens only further down.
        if (state.IsSuccess)
        {
            string mismatch = null;
            if (!string.Equals(state.CurrencyCode, transaction.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                mismatch = $"Currency {state.CurrencyCode} does not match transaction currency {transaction.CurrencyCode}.";
            else if (state.AmountMinor != transaction.AmountMinor)
                mismatch = $"Amount {FormatMinor(state.AmountMinor, state.CurrencyCode)} does not match transaction amount {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)}.";

            if (mismatch != null)
            {
                outcome.Mismatch = true;
                await SetTransactionNoteAsync(transaction, order,
                    $"GoCardless payment {state.PaymentId} for order reference {orderReference} returned status {state.Status}, but {mismatch}");
                await UpdateTransactionAsync(transaction, now);
                return outcome;
            }
        }

        // Captures the earlier values before any change, so the branches below can tell a real
        // transition from a repeated webhook and avoid duplicate notes.
        var previousStatus = transaction.Status;
        var previousPaymentStatus = transaction.PaymentStatus;
        // PaymentId and MandateId are set only while empty, and PaymentStatus is always
        // overwritten. ChargeDate and Scheme change only when the event supplies them.
        if (string.IsNullOrWhiteSpace(transaction.PaymentId))
            transaction.PaymentId = Cut(state.PaymentId, 40);
        transaction.PaymentStatus = Cut(state.Status, 40);
        if (state.ChargeDate != null)
            transaction.ChargeDate = state.ChargeDate;
        if (!string.IsNullOrWhiteSpace(state.Scheme))
            transaction.Scheme = Cut(state.Scheme, 40);

        if (!string.IsNullOrWhiteSpace(state.MandateId) && string.IsNullOrWhiteSpace(transaction.MandateId))
            transaction.MandateId = Cut(state.MandateId, 40);

        // A non-null skip reason keeps the branches below from changing the order; it is written
        // into a note instead.
        var skipReason = GetOrderSkipReason(order, transaction);
        var amountText = FormatMinor(transaction.AmountMinor, transaction.CurrencyCode);
        var transactionNotePrefix = $"GoCardless payment {transaction.PaymentId} for order reference {orderReference}, amount {amountText}, type {DescribeFlow(transaction)}";

        switch (state.State)
        {
            case GoCardlessState.InProgress:
                transaction.Status = GoCardlessTransactionStatus.PaymentPending;
                // Stays silent when the transaction was already pending, or when the order is
                // skipped and the transaction had moved past Created or Fulfilled. A skipped order
                // therefore gets at most one progress note.
                if (previousStatus == GoCardlessTransactionStatus.PaymentPending
                    || (skipReason != null && previousStatus != GoCardlessTransactionStatus.Created
                        && previousStatus != GoCardlessTransactionStatus.Fulfilled))
                    break;

                if (skipReason != null)
                {
                    await AddOrderNoteAsync(order, $"{transactionNotePrefix} has been updated with status: {skipReason}.");
                    break;
                }

                if (order == null)
                {
                    await SaveOrderNoteAsync(order, $"{transactionNotePrefix} status {state.Status}, but the order could not be loaded.", false, false);
                    break;
                }

                // When another reference has already handled the order, a warning note is written
                // and the customer gets no note.
                if (IsProcessedByAnotherReference(order, orderReference))
                {
                    await SaveOrderNoteAsync(order,
                        $"Warning: {transactionNotePrefix} is in progress, but the order has payment status {order.PaymentStatus} and is linked to {order.AuthorizationTransactionId}.",
                        true, false);
                    break;
                }

                var chargeDateText = transaction.ChargeDate.HasValue
                    ? $", charge date {transaction.ChargeDate.Value:yyyy-MM-dd}"
                    : "";
                await SaveOrderNoteAsync(order,
                    $"{transactionNotePrefix} is in progress with status {state.Status}{chargeDateText}. The payment has been recorded.",
                    false, false);

                // Customer notes are added only while the order payment is still pending. A direct
                // debit with a known charge date shows that date in the customer's culture through
                // FormatOrderDateAsync.
                if (order.PaymentStatus == PaymentStatus.Pending)
                {
                    if (transaction.IsDirectDebit && transaction.ChargeDate != null)
                    {
                        var dateText = await FormatOrderDateAsync(order, transaction.ChargeDate.Value);
                        await AddCustomerNoteAsync(order, "PaidOnChargeDate", dateText);
                    }
                    else
                        await AddCustomerNoteAsync(order, "Paid");
                }

                await EnsureMerchantReferenceAsync(order, transaction);
                break;

            case GoCardlessState.Confirmed:
            case GoCardlessState.PaidOut:
                // Confirmed and PaidOut share this path; statusChanged compares against the target
                // status, so a repeated event of the same kind adds no new status-change notes.
                var newStatus = state.State == GoCardlessState.PaidOut ? GoCardlessTransactionStatus.PaidOut : GoCardlessTransactionStatus.Confirmed;
                var statusChanged = previousStatus != newStatus;
                transaction.Status = newStatus;
                var confirmationLabel = state.State == GoCardlessState.PaidOut ? "paid out" : "confirmed";

                if (skipReason != null)
                {
                    // The skip note is left out when moving from Confirmed to PaidOut, so one note
                    // covers both steps.
                    if (statusChanged && previousStatus != GoCardlessTransactionStatus.Confirmed)
                        await AddOrderNoteAsync(order, $"{transactionNotePrefix} has been updated with {confirmationLabel} status: {skipReason}.");
                    break;
                }

                // When the order is already linked to this reference, notes are written only for a
                // recovery after ChargedBack or Failed, or for the first change to PaidOut.
                if (IsProcessedByReference(order, orderReference))
                {
                    if (previousStatus == GoCardlessTransactionStatus.ChargedBack || previousStatus == GoCardlessTransactionStatus.Failed)
                        await SaveOrderNoteAsync(order,
                            $"{transactionNotePrefix} {confirmationLabel} with status {state.Status} after an earlier failure.",
                            false, false);
                    else if (statusChanged && newStatus == GoCardlessTransactionStatus.PaidOut)
                        await SaveOrderNoteAsync(order, $"{transactionNotePrefix}. The payment has been recorded.", false, false);
                    break;
                }

                if (IsProcessedByAnotherReference(order, orderReference))
                {
                    if (statusChanged && previousStatus != GoCardlessTransactionStatus.Confirmed)
                        await SaveOrderNoteAsync(order,
                            $"Warning: {transactionNotePrefix} {confirmationLabel}, but the order has payment status {order.PaymentStatus} and is linked to {order.AuthorizationTransactionId}.",
                            true, false);
                    break;
                }

                // Only an order whose payment is still pending can be marked paid here.
                if (order.PaymentStatus != PaymentStatus.Pending)
                {
                    if (statusChanged)
                        await SaveOrderNoteAsync(order,
                            $"{transactionNotePrefix} {confirmationLabel}, but the order status is {order.OrderStatus} and its payment status is {order.PaymentStatus}, so it was not marked as paid.",
                            true, false);
                    break;
                }

                // Works out the order total again in the transaction currency. A null result, from
                // a currency that can't be converted, skips this check. For example, a total of
                // 12.34 gives 1234, which against a transaction of 1200 is flagged and the order
                // is not marked paid.
                var orderAmountMinor = await GetOrderAmountMinorAsync(order, transaction.CurrencyCode);
                if (orderAmountMinor.HasValue && orderAmountMinor.Value != transaction.AmountMinor)
                {
                    outcome.Mismatch = true;
                    await SetTransactionNoteAsync(transaction, order,
                        $"{transactionNotePrefix} {confirmationLabel}, but the amount {amountText} does not match the order total {FormatMinor(orderAmountMinor.Value, transaction.CurrencyCode)}. The order was not marked as paid.");
                    break;
                }

                var settings = await LoadSettingsAsync(transaction.StoreId);
                // With PaidOn set to PaidOut, a Confirmed event only records a note and the
                // merchant reference, and the later PaidOut event marks the order paid.
                if (newStatus == GoCardlessTransactionStatus.Confirmed && settings.PaidOn == GoCardlessPaidOn.PaidOut)
                {
                    if (statusChanged)
                    {
                        await SaveOrderNoteAsync(order,
                            $"{transactionNotePrefix} has been confirmed. The order will be marked as paid once the payment is paid out.",
                            false, false);
                        await EnsureMerchantReferenceAsync(order, transaction);
                    }
                    break;
                }

                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    // Applies and saves the transaction data first, then reloads the order, so
                    // MarkOrderAsPaidAsync works on the stored entity rather than the instance
                    // just changed.
                    ApplyTransactionToOrder(order, transaction);
                    await _orderService.UpdateOrderAsync(order);
                    await EnsureMerchantReferenceAsync(order, transaction);

                    order = await _orderService.GetOrderByIdAsync(order.Id);
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                    await SaveOrderNoteAsync(order, $"{transactionNotePrefix}, marked as {confirmationLabel}.", false, false);
                    break;
                }

                // When CanMarkOrderAsPaid refuses, a warning is written only on a status change.
                if (statusChanged)
                    await SaveOrderNoteAsync(order,
                        $"{transactionNotePrefix} {confirmationLabel}, but the order status is {order.OrderStatus} and its payment status is {order.PaymentStatus}, so it was not marked as paid.",
                        true, false);
                break;

            case GoCardlessState.Failed:
            case GoCardlessState.Cancelled:
                var isFailed = state.State == GoCardlessState.Failed;
                var errorText = DescribeProviderState(state);
                var errorSuffix = errorText != null ? $". {errorText}" : "";
                // A failed payment that the provider will retry, on an order not yet handled by
                // this reference, keeps the transaction pending and stores the cause. The note is
                // written only when the provider status text changes, so repeated retry events add
                // no notes.
                if (isFailed && state.WillAttemptRetry && !IsProcessedByReference(order, orderReference))
                {
                    transaction.Status = GoCardlessTransactionStatus.PaymentPending;
                    transaction.FailureCause = Cut(state.Cause, 100);
                    transaction.FailureDescription = Cut(state.Description, 500);

                    if (!string.Equals(previousPaymentStatus, state.Status, StringComparison.OrdinalIgnoreCase))
                        await SaveOrderNoteAsync(order,
                            $"{transactionNotePrefix} was not paid and will be retried automatically{errorSuffix}.",
                            false, false);
                    break;
                }

                var stoppedStatus = isFailed ? GoCardlessTransactionStatus.Failed : GoCardlessTransactionStatus.Cancelled;
                var statusStopped = previousStatus != stoppedStatus;
                transaction.Status = stoppedStatus;
                transaction.FailureCause = Cut(state.Cause, 100);
                transaction.FailureDescription = Cut(state.Description, 500);

                // A repeated failure or cancel event ends here after the failure fields have been
                // refreshed.
                if (!statusStopped)
                    break;

                // The order was already processed with this reference, so it gets a warning note
                // that it awaits re-validation; the customer is not told.
                if (IsProcessedByReference(order, orderReference))
                {
                    var paidOrderNote = $"{transactionNotePrefix} {(isFailed ? "failed" : "was cancelled")} and the order is awaiting re-validation{errorSuffix}.";
                    await SaveOrderNoteAsync(order, paidOrderNote, true, false);
                    break;
                }

                var stoppedNote = $"{transactionNotePrefix} {(isFailed ? "failed" : "was cancelled")}{errorSuffix}.";
                // The same condition guards both the sentence and the customer note, so the
                // merchant note says the customer was informed only when that note is actually
                // added.
                if (order != null && skipReason == null && order.PaymentStatus == PaymentStatus.Pending)
                    stoppedNote += " The customer has been informed that the payment failed.";

                await AddOrderNoteAsync(order, stoppedNote);

                if (order != null && skipReason == null && order.PaymentStatus == PaymentStatus.Pending)
                    await AddPaymentFailedNoteAsync(order);
                break;

            case GoCardlessState.ChargedBack:
                // The chargeback status and failure fields are always stored, but the order note
                // is added only on the first change to ChargedBack.
                var chargedBackStatusChanged = previousStatus != GoCardlessTransactionStatus.ChargedBack;
                transaction.Status = GoCardlessTransactionStatus.ChargedBack;
                transaction.FailureCause = Cut(state.Cause, 100);
                transaction.FailureDescription = Cut(state.Description, 500);

                if (chargedBackStatusChanged)
                {
                    var backErrorText = DescribeProviderState(state);
                    await AddOrderNoteAsync(order,
                        $"{transactionNotePrefix} was charged back{(backErrorText != null ? $". Issue: {backErrorText}" : "")}. The order payment is under review.");
                }
                break;
        }

        // Recomputes the next check only when the status changed, so duplicate events keep the
        // existing schedule.
        if (transaction.Status != previousStatus)
            transaction.NextCheckOnUtc = GetNextCheck(transaction, now);

        // Every path past the early guards saves the transaction here, including each branch that
        // breaks out of the switch.
        await UpdateTransactionAsync(transaction, now);

        if (_showDebugInfo)
        {
            string orderPaymentStatus;
            // Reloads the order so the debug line shows its payment status after processing rather
            // than the cached value.
            if (order != null)
                orderPaymentStatus = (await _orderService.GetOrderByIdAsync(order.Id))?.PaymentStatus.ToString();
            else
                orderPaymentStatus = "no order";

            await LogDebugAsync(string.Format(
                "GoCardless {0} update. Order reference: {1}, OrderId: {2}, Payment: {3}, Payment status: {4}, previous transaction status: {5}, new transaction status: {6}, order payment status: {7}.",
                source,
                orderReference,
                transaction.OrderId,
                transaction.PaymentId,
                state.Status,
                previousStatus,
                transaction.Status,
                orderPaymentStatus));
        }

        outcome.Transaction = transaction;
        // Reloads the order so the caller sees changes made by MarkOrderAsPaidAsync and the notes.
        outcome.Order = order != null
            ? await _orderService.GetOrderByIdAsync(order.Id)
            : null;
        return outcome;
    }

    #endregion
}
