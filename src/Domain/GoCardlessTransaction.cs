namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// One GoCardless payment attempt (billing request, flow, mandate and payment) for an order
/// </summary>
public class GoCardlessTransaction : BaseEntity
{
    public int StoreId { get; set; }

    public int OrderId { get; set; }

    public int CustomerId { get; set; }

    public Guid OrderGuid { get; set; }

    public string Reference { get; set; }

    public bool IsTest { get; set; }

    public bool IsInstant { get; set; }

    public bool FallbackEnabled { get; set; }

    public bool FallbackOccurred { get; set; }

    public long AmountMinor { get; set; }

    public string CurrencyCode { get; set; }

    public string? Scheme { get; set; }

    public string? BillingRequestId { get; set; }

    public string? BillingRequestFlowId { get; set; }

    public string? BillingRequestStatus { get; set; }

    public string? AuthorisationUrl { get; set; }

    public DateTime? FlowExpiresOnUtc { get; set; }

    public string? GcCustomerId { get; set; }

    public string? MandateId { get; set; }

    public string? MandateStatus { get; set; }

    public string? PaymentId { get; set; }

    public string? PaymentStatus { get; set; }

    public string? FailureCause { get; set; }

    public string? FailureDescription { get; set; }

    public string? Note { get; set; }

    public int StatusId { get; set; }

    public DateTime? NextCheckOnUtc { get; set; }

    public int CheckCount { get; set; }

    public DateTime? FulfilledOnUtc { get; set; }

    public DateTime? ReturnedOnUtc { get; set; }

    public DateTime? ChargeDate { get; set; }

    public long RefundedMinor { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public GoCardlessTransactionStatus Status
    {
        get => (GoCardlessTransactionStatus)StatusId;
        set => StatusId = (int)value;
    }

    /// <summary>
    /// The customer has authorised and the payment is under way (a Created attempt is not in flight yet)
    /// </summary>
    public bool IsInFlight => Status is GoCardlessTransactionStatus.Fulfilled
        or GoCardlessTransactionStatus.PaymentPending
        or GoCardlessTransactionStatus.Confirmed;

    /// <summary>
    /// Nothing more happens to the attempt, so it is no longer checked
    /// </summary>
    public bool IsFinal => Status is GoCardlessTransactionStatus.PaidOut
        or GoCardlessTransactionStatus.Failed
        or GoCardlessTransactionStatus.Cancelled
        or GoCardlessTransactionStatus.ChargedBack
        or GoCardlessTransactionStatus.Abandoned
        or GoCardlessTransactionStatus.Expired;

    /// <summary>
    /// The attempt collects through a mandate: a Direct Debit, or an instant bank payment that fell back to one
    /// </summary>
    public bool IsDirectDebit => !IsInstant || FallbackOccurred;
}
