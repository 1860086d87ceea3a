/*
 * Matches the newest webhook event of a group to stored transactions according to its resource
 * type, then reconciles them. It returns a result, a message that starts with a resource prefix,
 * and a flag marking rate-limit deferrals. A payment event that no transaction names is resolved
 * by fetching the payment from the API. The lookup then falls back to the reference in the
 * payment's metadata, and then to a payment-less transaction on the same mandate. Billing-request
 * events act only on fulfilled, cancelled or failed. Mandate events update every matching
 * transaction under its lock, and terminal actions trigger a full reconciliation. Refund events
 * are delegated, and any other resource type is ignored.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Shipping.Pickup;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// GoCardless Payment manager
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Process events

    /// <summary>
    /// Processes a received webhook event
    /// </summary>
    /// <param name="newest">Latest event for the resource being reconciled</param>
    /// <param name="storeIds">Store IDs to include when resolving credentials</param>
    /// <param name="timeoutSeconds">Timeout in seconds</param>
    /// <param name="lockWaitMs">Time in milliseconds to wait for the reconciliation lock</param>
    /// <returns>Result, diagnostic text and whether the retry is rate limit related</returns>
    public async Task<(GoCardlessEventResult result, string details, bool rateLimited)> ProcessEventAsync(GoCardlessEvent newest, IList<int> storeIds, int timeoutSeconds, int lockWaitMs)
    {
        // The action is trimmed and lower-cased so it compares directly with the action constants.
        // For a payments event with action " Confirmed" and id "PM1", the prefix reads
        // "payments:confirmed:PM1".
        var resourceId = newest.ResourceId?.Trim();
        var action = (newest.Action ?? string.Empty).Trim().ToLowerInvariant();
        var prefix = $"{newest.ResourceType}:{action}:{resourceId}";

        // An event without a resource id returns Ignored rather than Deferred, so it is not
        // retried.
        if (string.IsNullOrWhiteSpace(resourceId))
            return (GoCardlessEventResult.Ignored, $"{prefix}: no resource identifier", false);

        // The event body is parsed once here and handed to every reconciliation call below.
        var apiEvent = GetEventData(newest.Body);

        switch (newest.ResourceType)
        {
            case GoCardlessDefaults.ResourceTypePayments:
                {
                    var transaction = await _transactionService.GetTransactionByPaymentIdAsync(resourceId);
                    GoCardlessApiPayment payment = null;

                    // The API is queried only when no local transaction already carries this
                    // payment id.
                    if (transaction is null)
                    {
                        var credentials = await GetCredentialsAsync(newest.IsTest, storeIds);
                        if (credentials == null)
                        {
                            // With no credentials for the event's environment in the given stores,
                            // the event is ignored instead of deferred, because a retry could not
                            // succeed either.
                            return (GoCardlessEventResult.Ignored, $"{prefix}: no " + (newest.IsTest ? "test" : "live") + " credentials configured", false);
                        }

                        try
                        {
                            payment = await _apiClient.GetPaymentAsync(credentials, resourceId, timeoutSeconds);
                        }
                        catch (GoCardlessException apiException) when (apiException.IsNotFound || apiException.IsForbidden)
                        {
                            // A payment the account cannot see (not found or forbidden) is
                            // ignored. Any other API error defers the event, flagged as rate
                            // limited when the API said so.
                            return (GoCardlessEventResult.Ignored, $"{prefix}: {apiException.Describe()} retrieving the payment", false);
                        }
                        catch (GoCardlessException apiException)
                        {
                            return (GoCardlessEventResult.Deferred, $"{prefix}: " + apiException.Describe(), apiException.IsRateLimited);
                        }

                        //fall back to the transaction carrying the metadata reference
                        string referenceId = null;
                        // The null-conditional operators skip the lookup when the payment or its
                        // metadata is missing, and TryGetValue leaves referenceId null when the
                        // key is absent.
                        payment?.Metadata?.TryGetValue(GoCardlessDefaults.MetadataReferenceKey, out referenceId);
                        if (!string.IsNullOrWhiteSpace(referenceId))
                            transaction = await _transactionService.GetTransactionByReferenceAsync(referenceId.Trim());

                        //fall back to a pending transaction on the same mandate awaiting its payment
                        if (transaction is null && !string.IsNullOrWhiteSpace(payment?.Links?.Mandate))
                        {
                            var mandateTransactions = await _transactionService.GetTransactionsByMandateIdAsync(payment.Links.Mandate);
                            // Takes the first transaction on the mandate that has no payment id
                            // yet, in the order the transaction service returns them.
                            transaction = mandateTransactions.FirstOrDefault(t => string.IsNullOrWhiteSpace(t.PaymentId));
                        }

                        if (transaction is null)
                            return (GoCardlessEventResult.Ignored, $"{prefix}: no matching nopCommerce transaction", false);
                    }

                    // A test event never touches a live transaction, and a live event never
                    // touches a test one; a mismatch is ignored.
                    if (transaction.IsTest != newest.IsTest)
                        return (GoCardlessEventResult.Ignored, $"{prefix}: transaction {transaction.Reference} does not match the environment", false);

                    // The first pass reconciles the transaction with the event data, using the API
                    // timeout and the lock wait.
                    var outcome = await ProcessTransactionAsync(transaction, GoCardlessDefaults.WebhookSource, timeoutSeconds, apiEvent, lockWaitMs);

                    // The second step runs only when the payment was fetched above and the first
                    // pass neither failed its query nor found the transaction busy.
                    if (payment != null && !outcome.QueryFailed && !outcome.Busy)
                    {
                        // The transaction is reloaded because the first pass may already have
                        // stored the payment id; in that case nothing more is done.
                        var current = await _transactionService.GetTransactionByIdAsync(transaction.Id);
                        if (current != null && string.IsNullOrWhiteSpace(current.PaymentId))
                        {
                            var state = GoCardlessStateMapper.FromPayment(payment);

                            var settings = await LoadSettingsAsync(current.StoreId);
                            // Credentials come from the transaction's own store settings, not from
                            // the store list used to fetch the payment.
                            await EnsureEventDetailsAsync(GetCredentials(settings, current.IsTest), state, apiEvent, current, timeoutSeconds);

                            // This overload takes the lock wait and a delegate.
                            // ProcessPaymentAsync then applies the fetched payment state to the
                            // reloaded transaction by its id.
                            outcome = await ProcessTransactionAsync(current, GoCardlessDefaults.WebhookSource, lockWaitMs,
                                () => ProcessPaymentAsync(current.Id, state, GoCardlessDefaults.WebhookSource));
                        }
                    }

                    // GetEventGroupResult turns the reconciliation outcome into the result,
                    // message and rate-limit flag returned for the group.
                    return GetEventGroupResult(outcome, prefix);
                }

            case GoCardlessDefaults.ResourceTypeBillingRequests:
                {
                    var transaction = await _transactionService.GetTransactionByBillingRequestIdAsync(resourceId);
                    if (transaction is null)
                        return (GoCardlessEventResult.Ignored, $"{prefix}: no matching nopCommerce transaction", false);

                    if (transaction.IsTest != newest.IsTest)
                        return (GoCardlessEventResult.Ignored, $"{prefix}: transaction {transaction.Reference} does not match the environment", false);

                    // Even when a transaction matches, any billing-request action other than
                    // fulfilled, cancelled or failed is ignored without reconciling.
                    if (action != GoCardlessDefaults.ActionFulfilled && action != GoCardlessDefaults.ActionCancelled && action != GoCardlessDefaults.ActionFailed)
                        return (GoCardlessEventResult.Ignored, $"{prefix}: ignoring action on {GoCardlessDefaults.ResourceTypeBillingRequests}", false);

                    return GetEventGroupResult(await ProcessTransactionAsync(transaction, GoCardlessDefaults.WebhookSource, timeoutSeconds, apiEvent, lockWaitMs), prefix);
                }

            case GoCardlessDefaults.ResourceTypeMandates:
                {
                    var transactions = await _transactionService.GetTransactionsByMandateIdAsync(resourceId);

                    // Only transactions in the event's environment that already have a payment are
                    // updated. Mandate events for payment-less transactions are ignored.
                    var matching = transactions.Where(t => t.IsTest == newest.IsTest && !string.IsNullOrWhiteSpace(t.PaymentId)).ToList();
                    if (!matching.Any())
                        return (GoCardlessEventResult.Ignored, $"{prefix}: no reconcilable nopCommerce transaction present", false);

                    // Revoked, failed, cancelled and expired are the actions that also trigger a
                    // full reconciliation of each transaction below.
                    var applied = action == GoCardlessDefaults.ActionRevoked || action == GoCardlessDefaults.ActionFailed || action == GoCardlessDefaults.ActionCancelled || action == GoCardlessDefaults.ActionExpired;

                    // This is the result returned when no terminal action reconciles anything, for
                    // example a non-terminal mandate action on two transactions.
                    var result = (GoCardlessEventResult.Processed, $"{prefix}: transaction(s) for the mandate", false);

                    foreach (var transaction in matching)
                    {
                        var outcome = await ProcessTransactionAsync(transaction, GoCardlessDefaults.WebhookSource, lockWaitMs,
                            () => ReconcileMandateTransaction(transaction, action));

                        // One busy transaction defers the whole event, even though earlier
                        // transactions in the loop were already updated. A retry does not
                        // duplicate their notes, because ReconcileMandateTransaction skips a
                        // transaction whose MandateStatus already equals the action.
                        if (outcome.Busy)
                            return (GoCardlessEventResult.Deferred, $"{prefix}: transaction {transaction.OrderId} is still being reconciled elsewhere", false);

                        // IsFinal is read on the row loaded before the loop, not on the copy that
                        // ReconcileMandateTransaction reloaded and saved.
                        if (applied && !transaction.IsFinal)
                        {
                            var groupResult = GetEventGroupResult(await ProcessTransactionAsync(transaction, GoCardlessDefaults.WebhookSource, timeoutSeconds, apiEvent, lockWaitMs), prefix);
                            // The first deferral stops the loop and is returned; otherwise the
                            // result of the last reconciled transaction replaces the default.
                            if (groupResult.result == GoCardlessEventResult.Deferred)
                                return groupResult;

                            result = groupResult;
                        }
                    }
                    return result;
                }

            case GoCardlessDefaults.ResourceTypeRefunds:
                // Refund events are handled in full by ProcessRefundEventAsync, which receives the
                // same prefix, stores and limits.
                return await ProcessRefundEventAsync(newest, prefix, storeIds, resourceId, timeoutSeconds, lockWaitMs);

            default:
                return (GoCardlessEventResult.Ignored, $"{prefix}: resource type ignored", false);
        }
    }

    /// <summary>
    /// Records a mandate event on a transaction of the mandate, called under the transaction lock
    /// </summary>
    private async Task<GoCardlessProcessOutcome> ReconcileMandateTransaction(GoCardlessTransaction transaction, string action)
    {
        // The transaction is reloaded inside the lock. If the same action is already recorded
        // (compared ordinally against the lower-cased action), nothing is written or saved.
        var current = await _transactionService.GetTransactionByIdAsync(transaction.Id);
        var outcome = new GoCardlessProcessOutcome { Transaction = current };
        if (current is null || string.Equals(current.MandateStatus, action, StringComparison.Ordinal))
            return outcome;

        var order = await _orderService.GetOrderByIdAsync(current.OrderId);
        outcome.Order = order;

        // Every mandate action is stored, cut to 40 characters. Only the terminal actions below
        // also add a note.
        current.MandateStatus = Cut(action, 40);
        if (action == GoCardlessDefaults.ActionRevoked || action == GoCardlessDefaults.ActionFailed || action == GoCardlessDefaults.ActionCancelled || action == GoCardlessDefaults.ActionExpired)
            await SetTransactionNoteAsync(current, order, $"GoCardless mandate {current.MandateId} of transaction {current.Reference} (payment {current.PaymentId}) is {action}.");

        // The save is stamped with the current time, because this method calls no remote API that
        // needs an earlier start time.
        await UpdateTransactionAsync(current, DateTime.UtcNow);
        return outcome;
    }
    #endregion
}
