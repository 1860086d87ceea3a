/*
 * Cancels at GoCardless whatever is still open for one stored checkout transaction, and records
 * what happened as order notes. The transaction's local status picks the remote action. A Created
 * checkout has its billing request cancelled and becomes Abandoned. A Fulfilled non-instant
 * checkout that has a mandate but no payment has its mandate cancelled. A PaymentPending payment
 * that has not been submitted yet is cancelled. Every other case only adds a note.
 * CancelOpenPaymentsAsync calls this through ProcessTransactionAsync with a delegate, after it has
 * reconciled the transaction once. Past the credentials check, the transaction is saved on every
 * path, including after a caught API error.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services
{
    public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
    {
        public async Task<GoCardlessProcessOutcome> CancelOpenTransactionAsync(int transactionId)
        {
            var transaction = await _transactionService.GetTransactionByIdAsync(transactionId);
            // The outcome carries the loaded transaction even when it is null or final, so the
            // caller can still inspect what was found.
            var outcome = new GoCardlessProcessOutcome { Transaction = transaction };

            // A missing or final transaction returns before the order is loaded and before
            // anything is saved.
            if (transaction == null || transaction.IsFinal)
                return outcome;

            var order = await _orderService.GetOrderByIdAsync(transaction.OrderId);
            outcome.Order = order;

            var settings = await LoadSettingsAsync(transaction.StoreId);
            var credentials = GetCredentials(settings, transaction.IsTest);
            var reference = transaction.Reference;
            // Taken before any remote call and passed to UpdateTransactionAsync at the end, so the
            // save is stamped with the start of this attempt.
            var startedAtUtc = DateTime.UtcNow;

            // Returning here skips UpdateTransactionAsync, so with incomplete credentials the
            // transaction keeps its status and NextCheckOnUtc and nothing is saved.
            if (!credentials.IsComplete)
            {
                await AddOrderNoteAsync(order, $"GoCardless checkout {reference}: the GoCardless credentials are incomplete, so no checkout status was checked.");
                return outcome;
            }

            try
            {
                switch (transaction.Status)
                {
                    case GoCardlessTransactionStatus.Created:
                        {
                            var request = await _apiClient.CancelBillingRequestAsync(credentials, transaction.BillingRequestId, GoCardlessDefaults.ActionTimeoutSeconds);
                            // When the API returns no body, the status is recorded as
                            // "cancel_requested". Cut keeps it within the 30 characters the column
                            // takes.
                            transaction.BillingRequestStatus = Cut(request?.Status ?? "cancel_requested", 30);
                            transaction.Status = GoCardlessTransactionStatus.Abandoned;
                            transaction.NextCheckOnUtc = null;
                            await SaveOrderNoteAsync(order, $"GoCardless checkout {reference}: an expired checkout session was cancelled remotely. {transaction.BillingRequestId}", false, false);
                            break;
                        }

                    case GoCardlessTransactionStatus.Fulfilled:
                        {
                            // Only a non-instant checkout whose mandate exists but which never got
                            // a payment still has something open remotely, namely the mandate. An
                            // instant checkout, or one that already has a payment, only gets a
                            // note.
                            if (!transaction.IsInstant && string.IsNullOrWhiteSpace(transaction.PaymentId) && !string.IsNullOrWhiteSpace(transaction.MandateId))
                            {
                                await _apiClient.CancelMandateAsync(credentials, transaction.MandateId, GoCardlessDefaults.ActionTimeoutSeconds);
                                transaction.Status = GoCardlessTransactionStatus.Cancelled;
                                transaction.NextCheckOnUtc = null;
                                await SaveOrderNoteAsync(order, $"GoCardless remaining mandate {transaction.MandateId} of checkout {reference} was cancelled after the full purchase was recorded.", false, false);
                            }
                            else
                            {
                                await AddOrderNoteAsync(order, $"GoCardless checkout {reference}: the Payment Element callback arrived after the purchase was already recorded, so no further remote action was necessary.");
                            }

                            break;
                        }

                    case GoCardlessTransactionStatus.PaymentPending:
                        {
                            // The stored status is normalised first (null becomes "", then trimmed
                            // and lower-cased), so " Pending_Submission" still matches the first
                            // case.
                            switch ((transaction.PaymentStatus ?? "").Trim().ToLowerInvariant())
                            {
                                case "pending_submission":
                                case "pending_customer_approval":
                                    {
                                        var payment = await _apiClient.CancelPaymentAsync(credentials, transaction.PaymentId, GoCardlessDefaults.ActionTimeoutSeconds);
                                        // Each status field is set only after its API call
                                        // returns. If the call throws, the status stays as it was
                                        // and the next check can retry the cancellation.
                                        transaction.PaymentStatus = Cut(payment?.Status ?? "cancel_requested", 40);
                                        transaction.Status = GoCardlessTransactionStatus.Cancelled;
                                        transaction.NextCheckOnUtc = null;
                                        await SaveOrderNoteAsync(order, $"GoCardless authorised payment {transaction.PaymentId} of checkout {reference} for {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)} was cancelled remotely after the order was rejected.", false, false);
                                        break;
                                    }

                                default:
                                    {
                                        // A payment in any other status is left as it is: its
                                        // status is unchanged, the note is added, and the
                                        // transaction is still saved below.
                                        await AddOrderNoteAsync(order, $"GoCardless payment {transaction.PaymentId} of checkout {reference} for {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)} entered status {transaction.PaymentStatus}, so no automatic remote action was applied because settings changes in flight could affect settlement or reporting.");
                                        break;
                                    }
                            }

                            break;
                        }

                    default:
                        {
                            // Statuses other than Created, Fulfilled and PaymentPending have
                            // nothing to cancel, so only a note is written.
                            await AddOrderNoteAsync(order, $"GoCardless payment {transaction.PaymentId} of checkout {reference} for {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)} with payment status {transaction.PaymentStatus} is no longer actionable.");
                            break;
                        }
                }
            }
            catch (GoCardlessException exception)
            {
                // Only GoCardlessException is caught here; any other exception propagates to the
                // caller. After this catch the method still falls through to the save below.
                await AddOrderNoteAsync(order, $"GoCardless checkout {reference} could not be checked remotely: {exception.Describe()}. It will be checked again.");
            }

            // Persists whatever the branch above changed, or just the attempt time when a call
            // failed, and returns the same outcome object that was created at the top.
            await UpdateTransactionAsync(transaction, startedAtUtc);
            return outcome;
        }
    }
}
