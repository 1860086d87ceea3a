using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Exceptions;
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
    public virtual async Task<(GoCardlessProcessOutcome Outcome, GoCardlessApiPayment? ApiPayment)> ProcessTransaction(
        int transactionId,
        GoCardlessApiBillingRequest billingRequest,
        string source,
        GoCardlessPaymentSettings settings,
        GoCardlessCredentials credentials,
        int timeoutSeconds)
    {
        var transaction = await _transactionRepository.GetTransactionByIdAsync(transactionId);

        var outcome = new GoCardlessProcessOutcome
        {
            Transaction = transaction,
            State = GoCardlessState.Unknown
        };

        if (transaction is null)
            return (outcome, null);

        //get the nop order for notes
        var order = await OrderService.GetOrderByIdAsync(transaction.OrderId);
        outcome.Order = order;

        if (!string.IsNullOrWhiteSpace(transaction.PaymentId))
            return (outcome, null);

        var checkedOnUtc = DateTime.UtcNow;
        var oldReference = transaction.Reference;
        var oldStatus = transaction.Status;
        var status = (billingRequest.Status ?? "").Trim().ToLowerInvariant();

        //update local state

        transaction.BillingRequestStatus = Clip(billingRequest.Status, 30);

        if (!string.IsNullOrWhiteSpace(billingRequest.Links?.Customer))
            transaction.GcCustomerId = Clip(billingRequest.Links!.Customer!, 40);

        var mandateIdFromBillingRequest =
            billingRequest.MandateRequest?.Links?.Mandate ??
            billingRequest.Links?.MandateRequestMandate;

        if (!string.IsNullOrWhiteSpace(mandateIdFromBillingRequest))
            transaction.MandateId = Clip(mandateIdFromBillingRequest!, 40);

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
                if (transaction.Status is GoCardlessTransactionStatus.Unknown or GoCardlessTransactionStatus.Fulfilled or GoCardlessTransactionStatus.Expired)
                {
                    transaction.Status = GoCardlessTransactionStatus.Cancelled;
                    transaction.NextCheckOnUtc = null;

                    await SaveOrderNoteAsync(
                        order,
                        $"GoCardless {oldReference}: cancelled (BR {transaction.BillingRequestId})" +
                        (order?.PaymentStatus == PaymentStatus.Pending ? ", order cancelled" : ""),
                        false,
                        false);

                    if (order != null && HasFailedPaymentNote(order, transaction) == null && order.PaymentStatus == PaymentStatus.Pending && oldStatus != GoCardlessTransactionStatus.Expired)
                        await AddPaymentFailedNoteAsync(order);
                }
                break;
            }

            //expire — capture window ran out before payment
            //BillingRequest.capture_url_expires_at elapsed while the BR was still
            //"pending_customer_approval". Mark it Expired (terminal) and stop rechecking
            case "pending_customer_approval" when transaction.Status == GoCardlessTransactionStatus.Unknown && DidCaptureExpire(transaction, checkedOnUtc):
            {
                transaction.Status = GoCardlessTransactionStatus.Expired;
                transaction.NextCheckOnUtc = null;

                if (AddDebugNotes)
                {
                    await SaveDebugNoteAsync(
                        $"GoCardless transaction update (source: {source}) - {oldReference}: capture window expired");
                }
                break;
            }

            //fulfilled, the mandate is active
            case "fulfilled":
            {
                if (transaction.Status == GoCardlessTransactionStatus.Failed ||
                    (transaction.IsInFlight && transaction.Status != GoCardlessTransactionStatus.Fulfilled))
                    break;

                //record fulfilled time once
                transaction.FulfilledOnUtc ??= checkedOnUtc;

                //advance status
                if (transaction.Status != GoCardlessTransactionStatus.Fulfilled)
                {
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
                        transaction.PaymentId = Clip(paymentFromBR!, 40);
                    }
                    //warn only after a timeout of no payment detected
                    else if (transaction.FulfilledOnUtc < checkedOnUtc.AddMinutes(-GoCardlessDefaults.MissingPaymentMinutes))
                    {
                        await PostMissingPaymentWarningAsync(
                            transaction,
                            order,
                            $"GoCardless {oldReference}: BR {transaction.BillingRequestId} is fulfilled but payment ID not found after " +
                            $"{GoCardlessDefaults.MissingPaymentMinutes} minutes" +
                            (transaction.FallbackOccurred ? " since fallback email" : ""));
                    }
                }
                else
                {
                    var (paymentApiPayment, note) = await DiscoverAndApplyPaymentId(transaction, order, settings, credentials, timeoutSeconds);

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
            transaction.NextCheckOnUtc = ComputeNextCheck(transaction, checkedOnUtc);

        //save local changes
        await SaveTransactionAsync(transaction, checkedOnUtc);

        //debug note so we can trace status progression
        if (AddDebugNotes)
        {
            await SaveDebugNoteAsync(
                $"GoCardless transaction update (source: {source}) - {oldReference}, OrderId: {transaction.OrderId}, " +
                $"BR ({transaction.BillingRequestId}): {billingRequest.Status}, fallback: {billingRequest.FallbackOccurred}, " +
                $"Mandate: {transaction.MandateId}, Payment: {transaction.PaymentId}, Status from: {oldStatus} → to: {transaction.Status}");
        }

        outcome.Transaction = transaction;

        return (outcome, apiPayment);
    }

    #endregion
}
