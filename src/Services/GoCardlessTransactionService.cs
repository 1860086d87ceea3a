/*
 * Stores and queries GoCardless transaction, refund and webhook event records through three
 * Nop.Data repositories. Each insert and update first runs a Prepare helper that cuts string
 * fields to fixed maximum lengths, and transaction and refund writes also stamp UTC timestamps.
 * Lookups by a string key return null or an empty list for blank input and trim the argument
 * before an exact comparison. The three "to check" and "to process" queries pick batches for
 * background polling, oldest or earliest due first, and use a default batch size when maxCount is
 * not positive. Event inserts are deduplicated by EventId, with a second lookup if the insert
 * itself fails.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Repository-backed persistence service for GoCardless transactions, refunds and webhook events
/// </summary>
public class GoCardlessTransactionService : IGoCardlessTransactionService
{
    /// <summary>
    /// The three repositories are the only state the service keeps, so every call reads the store
    /// afresh.
    /// </summary>
    private readonly IRepository<GoCardlessTransaction> _transactionRepository;
    private readonly IRepository<GoCardlessRefund> _refundRepository;
    private readonly IRepository<GoCardlessEvent> _eventRepository;

    public GoCardlessTransactionService(
        IRepository<GoCardlessTransaction> transactionRepository,
        IRepository<GoCardlessRefund> refundRepository,
        IRepository<GoCardlessEvent> eventRepository)
    {
        _transactionRepository = transactionRepository;
        _refundRepository = refundRepository;
        _eventRepository = eventRepository;
    }

    #region Helpers

    /// <summary>
    /// Returns null for null, the string unchanged when it fits, and otherwise its first maxLength
    /// characters; for example "ABCDE" with maxLength 3 gives "ABC".
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (value is null)
            return null;

        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Reference and CurrencyCode are coalesced to an empty string before truncating, so they
    /// always come out non-null and the null-forgiving operator holds; the other fields keep null
    /// when null. The entity is changed in place, so the caller's object also sees the shortened
    /// values.
    /// </summary>
    private static void PrepareTransaction(GoCardlessTransaction transaction)
    {
        transaction.Reference = Truncate(transaction.Reference ?? "", GoCardlessDefaults.ReferenceMaxLength)!;
        transaction.CurrencyCode = Truncate(transaction.CurrencyCode ?? "", 3)!;
        transaction.Scheme = Truncate(transaction.Scheme, 40);
        transaction.BillingRequestId = Truncate(transaction.BillingRequestId, 40);
        transaction.BillingRequestFlowId = Truncate(transaction.BillingRequestFlowId, 40);
        transaction.BillingRequestStatus = Truncate(transaction.BillingRequestStatus, 30);
        transaction.AuthorisationUrl = Truncate(transaction.AuthorisationUrl, 1000);
        transaction.GcCustomerId = Truncate(transaction.GcCustomerId, 40);
        transaction.MandateId = Truncate(transaction.MandateId, 40);
        transaction.MandateStatus = Truncate(transaction.MandateStatus, 40);
        transaction.PaymentId = Truncate(transaction.PaymentId, 40);
        transaction.PaymentStatus = Truncate(transaction.PaymentStatus, 40);
        transaction.FailureCause = Truncate(transaction.FailureCause, 100);
        transaction.FailureDescription = Truncate(transaction.FailureDescription, 500);
        transaction.Note = Truncate(transaction.Note, 1000);
    }

    /// <summary>
    /// Unlike transactions, every refund string here may stay null, including RefundId and
    /// CurrencyCode.
    /// </summary>
    private static void PrepareRefund(GoCardlessRefund refund)
    {
        refund.RefundId = Truncate(refund.RefundId, 40);
        refund.IdempotencyKey = Truncate(refund.IdempotencyKey, GoCardlessDefaults.IdempotencyKeyMaxLength);
        refund.CurrencyCode = Truncate(refund.CurrencyCode, 3);
        refund.GcStatus = Truncate(refund.GcStatus, 30);
        refund.Message = Truncate(refund.Message, 500);
    }

    /// <summary>
    /// EventId is the deduplication key, so it is forced non-null; Body is capped at
    /// EventBodyMaxLength, which stores a long webhook payload cut short.
    /// </summary>
    private static void PrepareEvent(GoCardlessEvent gcEvent)
    {
        gcEvent.EventId = Truncate(gcEvent.EventId ?? "", 40)!;
        gcEvent.ResourceType = Truncate(gcEvent.ResourceType, 40);
        gcEvent.Action = Truncate(gcEvent.Action, 60);
        gcEvent.ResourceId = Truncate(gcEvent.ResourceId, 40);
        gcEvent.Cause = Truncate(gcEvent.Cause, 100);
        gcEvent.Message = Truncate(gcEvent.Message, 1000);
        gcEvent.Body = Truncate(gcEvent.Body, GoCardlessDefaults.EventBodyMaxLength);
    }

    #endregion

    #region Transactions

    /// <summary>
    /// CreatedOnUtc is set only when still default, so a creation time supplied by the caller is
    /// kept; otherwise both timestamps get the same instant.
    /// </summary>
    public virtual async Task InsertTransactionAsync(GoCardlessTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var now = DateTime.UtcNow;
        if (transaction.CreatedOnUtc == default)
            transaction.CreatedOnUtc = now;
        transaction.UpdatedOnUtc = now;

        PrepareTransaction(transaction);

        await _transactionRepository.InsertAsync(transaction, false);
    }

    /// <summary>
    /// Only UpdatedOnUtc is refreshed; CreatedOnUtc is left as loaded.
    /// </summary>
    public virtual async Task UpdateTransactionAsync(GoCardlessTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        transaction.UpdatedOnUtc = DateTime.UtcNow;
        PrepareTransaction(transaction);

        await _transactionRepository.UpdateAsync(transaction, false);
    }

    /// <summary>
    /// A non-positive id returns null without querying.
    /// </summary>
    public virtual async Task<GoCardlessTransaction?> GetTransactionByIdAsync(int id)
    {
        if (id <= 0)
            return null;

        return await _transactionRepository.Table
            .FirstOrDefaultAsync(transaction => transaction.Id == id);
    }

    /// <summary>
    /// Only the argument is trimmed; the stored Reference is compared as saved.
    /// </summary>
    public virtual async Task<GoCardlessTransaction?> GetTransactionByReferenceAsync(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return null;

        reference = reference.Trim();

        // No ordering is applied, so if several rows share a reference, which one is returned
        // depends on the store.
        return await _transactionRepository.Table
            .FirstOrDefaultAsync(transaction => transaction.Reference == reference);
    }

    /// <summary>
    /// Uses the same trimming as the reference lookup; blank input gives false.
    /// </summary>
    public virtual async Task<bool> ReferenceExistsAsync(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return false;

        reference = reference.Trim();

        return await _transactionRepository.Table
            .AnyAsync(transaction => transaction.Reference == reference);
    }

    /// <summary>
    /// When several transactions share a billing request id, the highest Id wins; for example rows
    /// 7 and 12 both match and 12 is returned.
    /// </summary>
    public virtual async Task<GoCardlessTransaction?> GetTransactionByBillingRequestIdAsync(string billingRequestId)
    {
        if (string.IsNullOrWhiteSpace(billingRequestId))
            return null;

        billingRequestId = billingRequestId.Trim();

        return await _transactionRepository.Table
            .Where(transaction => transaction.BillingRequestId == billingRequestId)
            .OrderByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Same newest-by-Id rule as the billing request lookup, keyed on PaymentId.
    /// </summary>
    public virtual async Task<GoCardlessTransaction?> GetTransactionByPaymentIdAsync(string paymentId)
    {
        if (string.IsNullOrWhiteSpace(paymentId))
            return null;

        paymentId = paymentId.Trim();

        return await _transactionRepository.Table
            .Where(transaction => transaction.PaymentId == paymentId)
            .OrderByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Blank input gets a new empty list rather than null; matches come newest CreatedOnUtc first,
    /// with Id breaking ties.
    /// </summary>
    public virtual async Task<IList<GoCardlessTransaction>> GetTransactionsByMandateIdAsync(string mandateId)
    {
        if (string.IsNullOrWhiteSpace(mandateId))
            return new List<GoCardlessTransaction>();

        mandateId = mandateId.Trim();

        return await _transactionRepository.Table
            .Where(transaction => transaction.MandateId == mandateId)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    /// <summary>
    /// A non-positive order id gives an empty list; ordering is newest first, ties broken by Id.
    /// </summary>
    public virtual async Task<IList<GoCardlessTransaction>> GetTransactionsByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<GoCardlessTransaction>();

        return await _transactionRepository.Table
            .Where(transaction => transaction.OrderId == orderId)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Guid.Empty is treated as no order and gives an empty list.
    /// </summary>
    public virtual async Task<IList<GoCardlessTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return new List<GoCardlessTransaction>();

        return await _transactionRepository.Table
            .Where(transaction => transaction.OrderGuid == orderGuid)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Selects transactions whose NextCheckOnUtc is set and due and whose status is one of four
    /// open states, earliest due first. A null NextCheckOnUtc keeps a row out of every batch, so
    /// clearing it stops polling for that transaction.
    /// </summary>
    public virtual async Task<IList<GoCardlessTransaction>> GetTransactionsToCheckAsync(DateTime nowUtc, int maxCount)
    {
        // The enum values are cast to int outside the query so the filter compares plain integers
        // against StatusId.
        var created = (int)GoCardlessTransactionStatus.Created;
        var fulfilled = (int)GoCardlessTransactionStatus.Fulfilled;
        var pending = (int)GoCardlessTransactionStatus.PaymentPending;
        var confirmed = (int)GoCardlessTransactionStatus.Confirmed;

        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.NextCheckOnUtc != null
                && transaction.NextCheckOnUtc <= nowUtc
                && (transaction.StatusId == created
                    || transaction.StatusId == fulfilled
                    || transaction.StatusId == pending
                    || transaction.StatusId == confirmed))
            .OrderBy(transaction => transaction.NextCheckOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : GoCardlessDefaults.TaskTransactionBatch)
            .ToListAsync();
    }

    #endregion

    #region Refunds

    /// <summary>
    /// Mirrors InsertTransactionAsync: a preset CreatedOnUtc is kept and UpdatedOnUtc is set to
    /// now.
    /// </summary>
    public virtual async Task InsertRefundAsync(GoCardlessRefund refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        var now = DateTime.UtcNow;
        if (refund.CreatedOnUtc == default)
            refund.CreatedOnUtc = now;
        refund.UpdatedOnUtc = now;

        PrepareRefund(refund);

        await _refundRepository.InsertAsync(refund, false);
    }

    /// <summary>
    /// Refreshing UpdatedOnUtc here also moves an Accepted refund's next selection in
    /// GetRefundsToCheckAsync back by RefundAcceptedCheckHours.
    /// </summary>
    public virtual async Task UpdateRefundAsync(GoCardlessRefund refund)
    {
        ArgumentNullException.ThrowIfNull(refund);

        refund.UpdatedOnUtc = DateTime.UtcNow;
        PrepareRefund(refund);

        await _refundRepository.UpdateAsync(refund, false);
    }

    public virtual async Task<GoCardlessRefund?> GetRefundByIdAsync(int id)
    {
        if (id <= 0)
            return null;

        return await _refundRepository.Table
            .FirstOrDefaultAsync(refund => refund.Id == id);
    }

    /// <summary>
    /// If several rows share a refund id, the lowest Id is returned, the opposite of the
    /// transaction lookups.
    /// </summary>
    public virtual async Task<GoCardlessRefund?> GetRefundByRefundIdAsync(string refundId)
    {
        if (string.IsNullOrWhiteSpace(refundId))
            return null;

        refundId = refundId.Trim();

        return await _refundRepository.Table
            .Where(refund => refund.RefundId == refundId)
            .OrderBy(refund => refund.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Lists newest first, ties broken by Id.
    /// </summary>
    public virtual async Task<IList<GoCardlessRefund>> GetRefundsByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<GoCardlessRefund>();

        return await _refundRepository.Table
            .Where(refund => refund.OrderId == orderId)
            .OrderByDescending(refund => refund.CreatedOnUtc)
            .ThenByDescending(refund => refund.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Lists oldest first, unlike GetRefundsByOrderIdAsync.
    /// </summary>
    public virtual async Task<IList<GoCardlessRefund>> GetRefundsByTransactionIdAsync(int transactionId)
    {
        if (transactionId <= 0)
            return new List<GoCardlessRefund>();

        return await _refundRepository.Table
            .Where(refund => refund.TransactionId == transactionId)
            .OrderBy(refund => refund.CreatedOnUtc)
            .ThenBy(refund => refund.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Two windows pick refunds for polling. A Requested refund must be at least
    /// RefundRequestedMinMinutes and at most RefundRequestedMaxDays old by creation; an Accepted
    /// refund must be within RefundAcceptedMaxDays of creation and not updated for
    /// RefundAcceptedCheckHours. For example, if the minimum were 10 minutes and nowUtc 12:00, a
    /// Requested refund created at 11:55 would wait until 12:05. Least recently updated rows come
    /// first.
    /// </summary>
    public virtual async Task<IList<GoCardlessRefund>> GetRefundsToCheckAsync(DateTime nowUtc, int maxCount)
    {
        var requested = (int)GoCardlessRefundStatus.Requested;
        var accepted = (int)GoCardlessRefundStatus.Accepted;

        var requestedTo = nowUtc.AddMinutes(-GoCardlessDefaults.RefundRequestedMinMinutes);
        var requestedFrom = nowUtc.AddDays(-GoCardlessDefaults.RefundRequestedMaxDays);
        var acceptedFrom = nowUtc.AddDays(-GoCardlessDefaults.RefundAcceptedMaxDays);
        var acceptedUpdatedBefore = nowUtc.AddHours(-GoCardlessDefaults.RefundAcceptedCheckHours);

        return await _refundRepository.Table
            .Where(refund =>
                (refund.StatusId == requested
                    && refund.CreatedOnUtc <= requestedTo
                    && refund.CreatedOnUtc >= requestedFrom)
                || (refund.StatusId == accepted
                    && refund.CreatedOnUtc >= acceptedFrom
                    && refund.UpdatedOnUtc <= acceptedUpdatedBefore))
            .OrderBy(refund => refund.UpdatedOnUtc)
            .ThenBy(refund => refund.Id)
            .Take(maxCount > 0 ? maxCount : GoCardlessDefaults.TaskRefundBatch)
            .ToListAsync();
    }

    #endregion

    #region Events

    /// <summary>
    /// Returns true only when this call stored the event and false when an event with the same
    /// EventId already exists. Prepare runs first so the lookup uses the same truncated EventId
    /// that would be saved.
    /// </summary>
    public virtual async Task<bool> TryInsertEventAsync(GoCardlessEvent gcEvent)
    {
        ArgumentNullException.ThrowIfNull(gcEvent);

        PrepareEvent(gcEvent);

        if (gcEvent.CreatedOnUtc == default)
            gcEvent.CreatedOnUtc = DateTime.UtcNow;

        // A blank EventId makes this lookup return null, so such an event goes straight to the
        // insert.
        var existing = await GetEventByEventIdAsync(gcEvent.EventId);
        if (existing is not null)
            return false;

        // The check above and the insert are separate steps, so a concurrent writer can store the
        // same EventId in between; the catch handles that case.
        try
        {
            await _eventRepository.InsertAsync(gcEvent, false);

            return true;
        }
        catch
        {
            // possible unique constraint violation while processed concurrently - treat as an existing one
            var stored = await GetEventByEventIdAsync(gcEvent.EventId);
            // If the row now exists, another writer stored it and the event counts as already
            // present; any exception is caught, so this recheck decides.
            if (stored is not null)
                return false;

            // When no stored row explains the failure, the original exception is rethrown with its
            // stack trace.
            throw;
        }
    }

    /// <summary>
    /// Events get no timestamp stamping on update; only truncation is applied.
    /// </summary>
    public virtual async Task UpdateEventAsync(GoCardlessEvent gcEvent)
    {
        ArgumentNullException.ThrowIfNull(gcEvent);

        PrepareEvent(gcEvent);

        await _eventRepository.UpdateAsync(gcEvent, false);
    }

    /// <summary>
    /// Only the argument is trimmed; the comparison is exact against the stored EventId.
    /// </summary>
    public virtual async Task<GoCardlessEvent?> GetEventByEventIdAsync(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId))
            return null;

        eventId = eventId.Trim();

        return await _eventRepository.Table
            .FirstOrDefaultAsync(gcEvent => gcEvent.EventId == eventId);
    }

    /// <summary>
    /// Picks Received events created at or before the caller's cutoff, plus Deferred events whose
    /// NextAttemptOnUtc is unset or due, so a Deferred event with no next attempt is due at once.
    /// Oldest created first.
    /// </summary>
    public virtual async Task<IList<GoCardlessEvent>> GetEventsToProcessAsync(DateTime nowUtc, DateTime receivedBeforeUtc, int maxCount)
    {
        var received = (int)GoCardlessEventResult.Received;
        var deferred = (int)GoCardlessEventResult.Deferred;

        return await _eventRepository.Table
            .Where(gcEvent =>
                (gcEvent.ResultId == received && gcEvent.CreatedOnUtc <= receivedBeforeUtc)
                || (gcEvent.ResultId == deferred
                    && (gcEvent.NextAttemptOnUtc == null || gcEvent.NextAttemptOnUtc <= nowUtc)))
            .OrderBy(gcEvent => gcEvent.CreatedOnUtc)
            .ThenBy(gcEvent => gcEvent.Id)
            .Take(maxCount > 0 ? maxCount : GoCardlessDefaults.TaskEventBatch)
            .ToListAsync();
    }

    /// <summary>
    /// Works in two steps: reads up to maxCount ids, lowest first, of events created strictly
    /// before the cutoff, then deletes by that id list and returns the repository's count. ResultId
    /// is not checked, so old events are removed whatever their state; the batch limit lets a
    /// caller repeat until 0 comes back.
    /// </summary>
    public virtual async Task<int> DeleteEventsAsync(DateTime createdBeforeUtc, int maxCount)
    {
        var ids = await _eventRepository.Table
            .Where(gcEvent => gcEvent.CreatedOnUtc < createdBeforeUtc)
            .OrderBy(gcEvent => gcEvent.Id)
            .Select(gcEvent => gcEvent.Id)
            .Take(maxCount > 0 ? maxCount : GoCardlessDefaults.TaskEventDeleteBatch)
            .ToListAsync();

        // With nothing to delete, the delete call is skipped and 0 is returned.
        if (!ids.Any())
            return 0;

        return await _eventRepository.DeleteAsync(gcEvent => ids.Contains(gcEvent.Id));
    }

    #endregion
}
