/*
 * Runs the scheduled reconciliation in four phases, in this order: stored events grouped by
 * resource, transactions due for a check, pending refunds grouped by transaction, and deletion of
 * old events. An exception on one item is logged and the loop moves on. Reaching the API rate
 * limit ends the whole run at once, which skips the later phases, maintenance and the summary log.
 * Two static helpers read a stored event's JSON and turn a processing outcome into an event
 * result, message and rate limit flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services
{
    /// <summary>
    /// Orchestrates GoCardless business logic such as webhook handling and payment reconciliation.
    /// </summary>
    public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
    {
        #region Methods

        /// <summary>
        /// Performs scheduled reconciliation of events, payments and refunds.
        /// </summary>
        /// <returns>Task</returns>
        public virtual async Task ReconcileAsync()
        {
            // A single timestamp is taken so every query in this run uses the same cutoffs. The
            // second argument for events lies ReceivedEventDelaySeconds before it.
            var utcNow = DateTime.UtcNow;

            // Events whose processing was deferred or failed.
            var events = 0;
            foreach (var group in (await _transactionService
                .GetEventsToProcessAsync(utcNow, utcNow.AddSeconds(-GoCardlessDefaults.ReceivedEventDelaySeconds),
                    GoCardlessDefaults.TaskEventBatch))
                // One processing attempt for each resource a run.
                .GroupBy(e => (e.ResourceType, e.ResourceId)))
            {
                // Counts events, not groups, for the summary log.
                events += group.Count();

                var rateLimited = false;

                // If the group throws, rateLimited stays false, so the run continues with the next
                // resource.
                try
                {
                    rateLimited = (await ProcessEventGroupAsync(group.ToList(), null, false)).IsRateLimited;
                }
                catch (Exception exc)
                {
                    await _logger.ErrorAsync($"{GoCardlessDefaults.SystemName}. Error processing GoCardless event group for resource {group.Key.ResourceType} {group.Key.ResourceId}: {exc.Message}", exc);
                }

                if (rateLimited)
                {
                    await _logger.WarningAsync($"{GoCardlessDefaults.SystemName}. GoCardless API rate limiting reached. Reconciliation was aborted for this run.");

                    return;
                }
            }

            // Active payments and mandates.
            var payments = 0;

            foreach (var row in await _transactionService
                .GetTransactionsToCheckAsync(utcNow, GoCardlessDefaults.TaskTransactionBatch))
            {
                // Each row is counted as attempted, even if its refresh throws.
                payments++;

                var rateLimited = false;

                try
                {
                    // No triggering event exists here, so null is passed and failure details must
                    // come from stored fields or the API.
                    rateLimited = (await RefreshTransactionAsync(row, GoCardlessDefaults.TaskName, GoCardlessDefaults.QueryTimeoutSeconds, null)).RateLimited;
                }
                catch (Exception exc)
                {
                    await _logger.ErrorAsync($"{GoCardlessDefaults.SystemName}. Error refreshing GoCardless transaction {row.Reference}, order {row.OrderId}. {exc.Message}", exc);
                }

                // This bookkeeping runs even when the refresh threw. CheckCount still increases
                // and NextCheckOnUtc is rescheduled, so a failing transaction keeps moving through
                // its check schedule.
                try
                {
                    // The row may be stale after the refresh, so the transaction is reloaded
                    // before its counters are changed.
                    var transaction = await _transactionService.GetTransactionByIdAsync(row.Id);

                    if (transaction != null)
                    {
                        transaction.CheckCount++;
                        transaction.NextCheckOnUtc = GetNextCheck(transaction, DateTime.UtcNow);

                        // A null next check on a transaction that is not final means monitoring
                        // has ended. A note records this, because the transaction will not be
                        // picked up again.
                        if (!transaction.NextCheckOnUtc.HasValue && !transaction.IsFinal)
                        {
                            var order = await _orderService.GetOrderByIdAsync(transaction.OrderId);

                            await SetTransactionNoteAsync(transaction, order,
                                $"GoCardless transaction {transaction.Reference} status '{await _localizationService.GetLocalizedEnumAsync(transaction.Status)}', monitored for {GoCardlessDefaults.TransactionMaxAgeDays} days, will no longer be checked.");
                        }

                        await UpdateTransactionAsync(transaction, DateTime.UtcNow);
                    }
                }
                catch (Exception exc)
                {
                    await _logger.ErrorAsync($"{GoCardlessDefaults.SystemName}. Error updating GoCardless transaction {row.Reference}, order {row.OrderId}. {exc.Message}", exc);
                }

                // The rate limit check comes after the bookkeeping, so the counters of the row
                // that hit the limit are still saved.
                if (rateLimited)
                {
                    await _logger.WarningAsync($"{GoCardlessDefaults.SystemName}. GoCardless API rate limiting reached. Reconciliation was aborted for this run.");

                    return;
                }
            }

            // Pending refunds.
            var refundCount = 0;

            foreach (var group in (await _transactionService
                .GetRefundsToCheckAsync(utcNow, GoCardlessDefaults.TaskRefundBatch))
                .GroupBy(r => r.TransactionId))
            {
                try
                {
                    var transaction = await _transactionService.GetTransactionByIdAsync(group.Key);

                    // The group key is the transaction ID. Groups whose transaction has no payment
                    // ID, or whose credentials are incomplete, are skipped and not counted.
                    if (transaction == null || string.IsNullOrWhiteSpace(transaction.PaymentId))
                        continue;

                    var credentials = GetCredentials(await LoadSettingsAsync(transaction.StoreId), transaction.IsTest);

                    if (!credentials.IsComplete)
                        continue;

                    refundCount += group.Count();

                    GoCardlessProcessOutcome outcome;

                    // If any refund in the group has no refund ID, the whole transaction is
                    // reconciled from the gateway's refund list instead of being fetched one
                    // refund at a time.
                    if (group.Any(r => string.IsNullOrWhiteSpace(r.RefundId)))
                    {
                        // A synchronous FAILED refund may not have a Refund ID.
                        outcome = await ProcessRefundsAsync(transaction, GoCardlessDefaults.TaskName,
                            credentials, GoCardlessDefaults.QueryTimeoutSeconds, 30000);
                    }
                    else
                    {
                        var refunds = new List<GoCardlessApiRefund>();

                        outcome = new GoCardlessProcessOutcome { Transaction = transaction };

                        foreach (var row in group)
                        {
                            try
                            {
                                refunds.Add(await _apiClient.GetRefundAsync(credentials, row.RefundId, GoCardlessDefaults.QueryTimeoutSeconds));
                            }
                            catch (GoCardlessException exc)
                            {
                                // The flag is set but the loop goes on, so the remaining refunds
                                // in the group are still requested.
                                if (exc.IsRateLimited)
                                    outcome.RateLimited = true;

                                // Retried on a subsequent run.
                                row.UpdatedOnUtc = DateTime.UtcNow;
                                await _transactionService.UpdateRefundAsync(row);

                                if (_showDebugInfo)
                                    await LogDebugAsync($"GoCardless refund {row.RefundId} for payment {transaction.PaymentId}: {exc.Describe()}");
                            }
                        }

                        // If every fetch failed, nothing is processed, and the outcome carries
                        // only the rate limit flag.
                        if (refunds.Any())
                        {
                            // The flag is saved first, because ProcessTransactionAsync returns a
                            // new outcome that would otherwise lose it. The 30000 is the lock wait
                            // in milliseconds.
                            var rateLimited = outcome.RateLimited;
                            outcome = await ProcessTransactionAsync(transaction, GoCardlessDefaults.TaskName, 30000,
                                () => ProcessWebhookRefundsAsync(transaction.Id, refunds, false, GoCardlessDefaults.TaskName));
                            outcome.RateLimited |= rateLimited;
                        }
                    }

                    if (outcome.RateLimited)
                    {
                        await _logger.WarningAsync($"{GoCardlessDefaults.SystemName}. GoCardless API rate limiting reached. Reconciliation was aborted for this run.");

                        return;
                    }
                }
                catch (Exception exc)
                {
                    await _logger.ErrorAsync($"{GoCardlessDefaults.SystemName}. Error checking GoCardless refunds for transaction {group.Key}: {exc.Message}", exc);
                }
            }

            // Maintenance.
            var eventsDeleted = 0;

            // At most TaskEventDeleteBatch events older than EventRetentionDays are deleted per
            // run. A failure here is logged and does not stop the summary.
            try
            {
                eventsDeleted = await _transactionService.DeleteEventsAsync(
                    utcNow.AddDays(-GoCardlessDefaults.EventRetentionDays), GoCardlessDefaults.TaskEventDeleteBatch);

                if (eventsDeleted > 0 && _showDebugInfo)
                    await LogDebugAsync($"GoCardless reconciliation deleted {eventsDeleted} events older than {GoCardlessDefaults.EventRetentionDays} days.");
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"{GoCardlessDefaults.SystemName}. Error deleting GoCardless events. {exc.Message}", exc);
            }

            if (_showDebugInfo && (events > 0 || payments > 0 || refundCount > 0))
                await LogDebugAsync($"GoCardless reconciliation processed {events} events, {payments} payments and {refundCount} refunds.");
        }

        /// <summary>
        /// Gets the event data in the most recent supported version.
        /// </summary>
        /// <param name="jsonText">The event data as saved.</param>
        /// <returns>Event data, or null if the event cannot be read.</returns>
        private static GoCardlessApiEvent GetEventData(string jsonText)
        {
            // A blank stored text gives null, the same as unreadable JSON.
            if (string.IsNullOrWhiteSpace(jsonText))
                return null;

            try
            {
                // Only JsonException is caught and turned into null. Any other exception from
                // deserialization reaches the caller.
                return JsonConvert.DeserializeObject<GoCardlessApiEvent>(jsonText, GoCardlessApiClient.SerializerSettings);
            }
            catch (JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// Gets the event result, message and rate limiting flag for a processing outcome.
        /// </summary>
        /// <param name="outcome">Processing outcome.</param>
        /// <param name="prefix">Message prefix.</param>
        /// <returns>Event result, message and a value indicating whether rate limiting was reached.</returns>
        private static (GoCardlessEventResult result, string message, bool rateLimited) GetEventGroupResult(GoCardlessProcessOutcome outcome, string prefix)
        {
            // Busy is checked before QueryFailed and never reports rate limiting. Only a failed
            // query passes on the outcome's RateLimited flag.
            if (outcome.Busy)
                return (GoCardlessEventResult.Deferred, prefix + " deferred, transaction is busy.", false);

            if (outcome.QueryFailed)
                return (GoCardlessEventResult.Deferred, prefix + " deferred, query failed: " + string.Join("; ", outcome.Messages), outcome.RateLimited);

            var transaction = outcome.Transaction;

            // A mismatch still counts as Processed and only adds ", mismatch" to the message. A
            // null transaction leaves the reference and status empty.
            return (GoCardlessEventResult.Processed,
                $"{prefix}, transaction {transaction?.Reference}, status {transaction?.Status}{(outcome.Mismatch ? ", mismatch" : "")}.",
                false);
        }

        #endregion
    }
}
