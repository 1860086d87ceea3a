/*
 * Applies an already fetched GoCardless billing request to the stored transaction and, for Direct
 * Debit, requests the payment once the mandate is active. ProcessBillingRequestAsync loads the
 * transaction, copies customer, mandate and fallback details, then applies the status rules:
 * cancelled, pending past the capture window, and fulfilled. A fulfilled instant request yields
 * the payment id from its links, while a fulfilled Direct Debit request calls
 * CreateMandatePaymentAsync, whose failures come back as outcome messages, not exceptions.
 * Afterwards the next check time is reset on a status change and the transaction is saved. A
 * transaction that already has a payment id is returned untouched.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Central coordinator for GoCardless transaction state.
/// Responsible for:
/// - Synchronizing a transaction with a GoCardless billing request
/// - Advancing the transaction status and adding order notes when the status changes
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Methods

    /// <summary>
    /// Synchronizes a transaction’s state with GoCardless.
    ///
    /// Behaviour:
    /// - If transaction is missing, returns Unknown and no-op
    /// - If the billing request is fulfilled and paymentId is not yet known, tries to discover it
    /// - API call is best-effort, local state is always updated and saved
    /// </summary>
    public virtual async Task<(GoCardlessProcessOutcome Outcome, GoCardlessApiPayment? ApiPayment)> ProcessBillingRequestAsync(
        int transactionId,
        GoCardlessApiBillingRequest billingRequest,
        string source,
        GoCardlessPaymentSettings settings,
        GoCardlessCredentials credentials,
        int timeoutSeconds)
    {
        var transaction = await _transactionService.GetTransactionByIdAsync(transactionId);

        // The outcome is returned even when nothing is found, so callers always get a value to
        // inspect.
        var outcome = new GoCardlessProcessOutcome
        {
            Transaction = transaction,
            State = GoCardlessState.Unknown
        };

        if (transaction is null)
            return (outcome, null);

        //get the nop order for notes
        var order = await _orderService.GetOrderByIdAsync(transaction.OrderId);
        // The order may be null; notes for it are then skipped by SaveOrderNoteAsync.
        outcome.Order = order;

        // Once a payment id is known the billing request has nothing to add, so nothing is changed
        // or saved.
        if (!string.IsNullOrWhiteSpace(transaction.PaymentId))
            return (outcome, null);

        // One timestamp serves expiry checks, the missing-payment limit, the next check and the
        // save.
        var checkedOnUtc = DateTime.UtcNow;
        var oldReference = transaction.Reference;
        // The old status drives change detection below and the customer note rule for expired
        // transactions.
        var oldStatus = transaction.Status;
        // A null status becomes empty and matches no case; case and surrounding spaces are
        // ignored, so " Fulfilled" counts as fulfilled.
        var status = (billingRequest.Status ?? "").Trim().ToLowerInvariant();

        //update local state

        transaction.BillingRequestStatus = Cut(billingRequest.Status, 30);

        // Ids are only overwritten when present, so an answer without links keeps the stored
        // values.
        if (!string.IsNullOrWhiteSpace(billingRequest.Links?.Customer))
            transaction.GcCustomerId = Cut(billingRequest.Links!.Customer!, 40);

        // The mandate id is read from the embedded mandate request first, then from the flat
        // links.
        var mandateIdFromBillingRequest =
            billingRequest.MandateRequest?.Links?.Mandate ??
            billingRequest.Links?.MandateRequestMandate;

        if (!string.IsNullOrWhiteSpace(mandateIdFromBillingRequest))
            transaction.MandateId = Cut(mandateIdFromBillingRequest!, 40);

        // The fallback note is written once, on the first answer reporting it.
        if (billingRequest.FallbackOccurred == true && !transaction.FallbackOccurred)
        {
            transaction.FallbackOccurred = true;

            await SaveOrderNoteAsync(
                order,
                $"GoCardless {oldReference}: mandate created, use_fallback = true" +
                (string.IsNullOrWhiteSpace(transaction.MandateId) ? "" : $" for {transaction.MandateId}") +
                " (follow-up via pay-link email)",
                false,
                false);
        }

        GoCardlessApiPayment? apiPayment = null;

        //status rules

        switch (status)
        {
            //cancel
            case "cancelled":
            {
                // Only Created, Fulfilled or Expired transactions become Cancelled; other statuses
                // ignore a cancellation.
                if (transaction.Status is GoCardlessTransactionStatus.Created or GoCardlessTransactionStatus.Fulfilled or GoCardlessTransactionStatus.Expired)
                {
                    transaction.Status = GoCardlessTransactionStatus.Cancelled;
                    transaction.NextCheckOnUtc = null;

                    await SaveOrderNoteAsync(
                        order,
                        $"GoCardless {oldReference}: cancelled (BR {transaction.BillingRequestId})" +
                        (order?.PaymentStatus == PaymentStatus.Pending ? ", order cancelled" : ""),
                        false,
                        false);

                    // A transaction that had already expired gets the internal note but no
                    // customer note.
                    if (order != null && GetOrderSkipReason(order, transaction) == null && order.PaymentStatus == PaymentStatus.Pending && oldStatus != GoCardlessTransactionStatus.Expired)
                        await AddPaymentFailedNoteAsync(order);
                }
                break;
            }

            //expire — capture window ran out before payment
            //BillingRequest.capture_url_expires_at elapsed while the BR was still
            //"pending". Mark it Expired (terminal) and stop rechecking
            case "pending" when transaction.Status == GoCardlessTransactionStatus.Created && IsFlowExpired(transaction, checkedOnUtc):
            {
                // A pending request still within its window, or on a transaction past Created,
                // matches no case and changes nothing.
                transaction.Status = GoCardlessTransactionStatus.Expired;
                transaction.NextCheckOnUtc = null;

                if (_showDebugInfo)
                {
                    await LogDebugAsync(
                        $"GoCardless transaction update (source: {source}) - {oldReference}: capture window expired");
                }
                break;
            }

            //fulfilled, the mandate is active
            case "fulfilled":
            {
                // Failed transactions, and in-flight ones other than Fulfilled, ignore a fulfilled
                // request.
                if (transaction.Status == GoCardlessTransactionStatus.Failed ||
                    (transaction.IsInFlight && transaction.Status != GoCardlessTransactionStatus.Fulfilled))
                    break;

                //record fulfilled time once
                transaction.FulfilledOnUtc ??= checkedOnUtc;

                //advance status
                if (transaction.Status != GoCardlessTransactionStatus.Fulfilled)
                {
                    // The note is written only on the transition, not on later polls.
                    transaction.Status = GoCardlessTransactionStatus.Fulfilled;

                    await SaveOrderNoteAsync(
                        order,
                        "GoCardless " + oldReference + ": fulfilled (BR " + transaction.BillingRequestId + ")" +
                        (string.IsNullOrWhiteSpace(transaction.MandateId) ? "" :
                         "; mandate " + transaction.MandateId) +
                        ", order confirmed",
                        false,
                        false);
                }

                //instant with payment id in BR embed
                if (transaction.IsInstant)
                {
                    var paymentFromBR =
                        billingRequest.PaymentRequest?.Links?.Payment ??
                        billingRequest.Links?.PaymentRequestPayment;

                    if (!string.IsNullOrWhiteSpace(paymentFromBR))
                    {
                        // The instant payment id comes from the embedded payment request or from
                        // the flat links.
                        transaction.PaymentId = Cut(paymentFromBR!, 40);
                    }
                    //warn only after a timeout of no payment detected
                    else if (transaction.FulfilledOnUtc < checkedOnUtc.AddMinutes(-GoCardlessDefaults.MissingPaymentMinutes))
                    {
                        // The warning waits until fulfilment is older than MissingPaymentMinutes;
                        // with a limit of 30, fulfilment at 12:00 gives no note at 12:20 and a
                        // note at 12:31.
                        await SetTransactionNoteAsync(
                            transaction,
                            order,
                            $"GoCardless {oldReference}: BR {transaction.BillingRequestId} is fulfilled but payment ID not found after " +
                            $"{GoCardlessDefaults.MissingPaymentMinutes} minutes" +
                            (transaction.FallbackOccurred ? " since fallback email" : ""));
                    }
                }
                else
                {
                    // A failed creation marks the query as failed but still lets the transaction
                    // be saved; the next check tries again.
                    var (paymentApiPayment, note) = await CreateMandatePaymentAsync(transaction, order, settings, credentials, timeoutSeconds);

                    apiPayment = paymentApiPayment;

                    if (note != null)
                    {
                        outcome.QueryFailed = true;
                        outcome.Messages.Add(note);
                    }
                }

                break;
            }
        }

        //compute next check time
        if (transaction.Status != oldStatus && !transaction.IsFinal)
            transaction.NextCheckOnUtc = GetNextCheck(transaction, checkedOnUtc);

        //save local changes
        await UpdateTransactionAsync(transaction, checkedOnUtc);

        //debug note so we can trace status progression
        if (_showDebugInfo)
        {
            // Logs the status move even when nothing changed.
            await LogDebugAsync(
                $"GoCardless transaction update (source: {source}) - {oldReference}, OrderId: {transaction.OrderId}, " +
                $"BR ({transaction.BillingRequestId}): {billingRequest.Status}, fallback: {billingRequest.FallbackOccurred}, " +
                $"Mandate: {transaction.MandateId}, Payment: {transaction.PaymentId}, Status from: {oldStatus} → to: {transaction.Status}");
        }

        outcome.Transaction = transaction;

        return (outcome, apiPayment);
    }

    /// <summary>
    /// Creates the Direct Debit payment against the mandate of a fulfilled billing request and links it to the transaction.
    /// The idempotency key makes a repeated call return the payment created before.
    /// </summary>
    private async Task<(GoCardlessApiPayment? Payment, string Note)> CreateMandatePaymentAsync(GoCardlessTransaction transaction, Order order,
        GoCardlessPaymentSettings settings, GoCardlessCredentials credentials, int timeoutSeconds)
    {
        //the mandate comes with the billing request, until then the next check tries again
        if (string.IsNullOrWhiteSpace(transaction.MandateId) || order is null)
            return (null, null);

        // Description and metadata are built as at creation, with the reference added under
        // MetadataReferenceKey.
        var orderNumber = GetOrderNumber(order);
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        var request = new GoCardlessApiPaymentCreate
        {
            Amount = transaction.AmountMinor,
            Currency = transaction.CurrencyCode,
            Description = GoCardlessTextHelper.BuildDescription(settings.Description, orderNumber, store?.Name),
            Metadata = BuildMetadata(orderNumber, order.OrderGuid.ToString(), GoCardlessDefaults.MetadataReferenceKey, transaction.Reference),
            Links = new GoCardlessApiPaymentLinks { Mandate = transaction.MandateId }
        };

        GoCardlessApiPayment payment;
        try
        {
            // The key depends only on the reference, so every retry for this transaction reuses
            // it.
            payment = await _apiClient.CreatePaymentAsync(credentials, request, GoCardlessReference.PaymentKey(transaction.Reference), timeoutSeconds);
        }
        catch (GoCardlessException exception)
        {
            // GoCardless errors become a note; other exceptions propagate to the caller.
            return (null, $"GoCardless {transaction.Reference}: the payment on mandate {transaction.MandateId} could not be created: {exception.Describe()}");
        }

        transaction.PaymentId = Cut(payment.Id, 40);
        transaction.PaymentStatus = Cut(payment.Status, 40);
        // A missing or unparseable charge date keeps the stored one.
        transaction.ChargeDate = GoCardlessStateMapper.ParseDate(payment.ChargeDate) ?? transaction.ChargeDate;

        await SaveOrderNoteAsync(order, $"GoCardless {transaction.Reference}: payment {transaction.PaymentId} of {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)} requested on mandate {transaction.MandateId}.", false, false);

        return (payment, null);
    }

    #endregion
}
