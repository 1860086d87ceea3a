/*
 * Declares storage for transactions, refunds and received events. Each can be looked up by its
 * local id or by ids the service assigns. Single lookups return a nullable record, and the ToCheck
 * and ToProcess queries take the current time and a maximum count to limit each batch.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public interface IGoCardlessTransactionService
{
    Task InsertTransactionAsync(GoCardlessTransaction transaction);

    Task UpdateTransactionAsync(GoCardlessTransaction transaction);

    Task<GoCardlessTransaction?> GetTransactionByIdAsync(int id);

    Task<GoCardlessTransaction?> GetTransactionByReferenceAsync(string reference);

    /// <summary>
    /// Answers yes or no for a reference, while GetTransactionByReferenceAsync returns the row
    /// itself.
    /// </summary>
    Task<bool> ReferenceExistsAsync(string reference);

    Task<GoCardlessTransaction?> GetTransactionByBillingRequestIdAsync(string billingRequestId);

    Task<GoCardlessTransaction?> GetTransactionByPaymentIdAsync(string paymentId);

    /// <summary>
    /// A mandate lookup returns a list, since several transactions may share one mandate id.
    /// </summary>
    Task<IList<GoCardlessTransaction>> GetTransactionsByMandateIdAsync(string mandateId);

    Task<IList<GoCardlessTransaction>> GetTransactionsByOrderIdAsync(int orderId);

    Task<IList<GoCardlessTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid);

    Task<IList<GoCardlessTransaction>> GetTransactionsToCheckAsync(DateTime nowUtc, int maxCount);

    Task InsertRefundAsync(GoCardlessRefund refund);

    Task UpdateRefundAsync(GoCardlessRefund refund);

    Task<GoCardlessRefund?> GetRefundByIdAsync(int id);

    Task<GoCardlessRefund?> GetRefundByRefundIdAsync(string refundId);

    Task<IList<GoCardlessRefund>> GetRefundsByOrderIdAsync(int orderId);

    Task<IList<GoCardlessRefund>> GetRefundsByTransactionIdAsync(int transactionId);

    Task<IList<GoCardlessRefund>> GetRefundsToCheckAsync(DateTime nowUtc, int maxCount);

    /// <summary>
    /// Unlike the other inserts, this one returns a bool that tells the caller whether the event
    /// row was added.
    /// </summary>
    Task<bool> TryInsertEventAsync(GoCardlessEvent gcEvent);

    Task UpdateEventAsync(GoCardlessEvent gcEvent);

    Task<GoCardlessEvent?> GetEventByEventIdAsync(string eventId);

    /// <summary>
    /// Takes two cut-offs: the current time, and a received-before time that limits which events
    /// are picked up.
    /// </summary>
    Task<IList<GoCardlessEvent>> GetEventsToProcessAsync(DateTime nowUtc, DateTime receivedBeforeUtc, int maxCount);

    /// <summary>
    /// Deletes at most maxCount events created before the cut-off and returns how many rows were
    /// removed.
    /// </summary>
    Task<int> DeleteEventsAsync(DateTime createdBeforeUtc, int maxCount);
}
