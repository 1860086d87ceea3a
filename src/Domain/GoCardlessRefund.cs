/*
 * Entity row for one refund. It keeps the minor-unit amount sent to GoCardless alongside the
 * decimal AmountPrimary. Status and ProcessStatus are typed views over the stored ints StatusId
 * and ProcessStatusId. IsCounted counts every status except Failed, including a Requested refund
 * that GoCardless has not yet accepted.
 */
namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// One GoCardless refund of a transaction's payment
/// </summary>
public class GoCardlessRefund : BaseEntity
{
    public int TransactionId { get; set; }

    public int OrderId { get; set; }

    public string? RefundId { get; set; }

    public string? IdempotencyKey { get; set; }

    public long AmountMinor { get; set; }

    public decimal AmountPrimary { get; set; }

    public string? CurrencyCode { get; set; }

    public bool IsPartial { get; set; }

    public bool IsExternal { get; set; }

    public bool Booked { get; set; }

    public int StatusId { get; set; }

    public string? GcStatus { get; set; }

    public string? Message { get; set; }

    public int ProcessStatusId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public GoCardlessRefundStatus Status
    {
        // A plain cast: a stored id with no enum member returns an unnamed value, which IsCounted
        // still counts because it is not Failed.
        get => (GoCardlessRefundStatus)StatusId;
        set => StatusId = (int)value;
    }

    public GoCardlessProcessStatus ProcessStatus
    {
        get => (GoCardlessProcessStatus)ProcessStatusId;
        set => ProcessStatusId = (int)value;
    }

    /// <summary>
    /// The refund counts towards the refunded amount unless it failed
    /// </summary>
    public bool IsCounted => Status != GoCardlessRefundStatus.Failed;
}
