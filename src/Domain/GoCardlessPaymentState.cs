namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Snapshot of a GoCardless payment, with the failure details of the event that reported it
/// </summary>
public class GoCardlessPaymentState
{
    public GoCardlessState State { get; set; }

    public string? Status { get; set; }

    public string? PaymentId { get; set; }

    public string? MandateId { get; set; }

    public long AmountMinor { get; set; }

    public long AmountRefundedMinor { get; set; }

    public string CurrencyCode { get; set; }

    public string? Scheme { get; set; }

    public DateTime? ChargeDate { get; set; }

    public string? Reference { get; set; }

    public string? Cause { get; set; }

    public string? Description { get; set; }

    public bool WillAttemptRetry { get; set; }

    /// <summary>
    /// The payment is in progress or collected, as opposed to failed, cancelled or charged back
    /// </summary>
    public bool IsSuccess => State is GoCardlessState.InProgress or GoCardlessState.Confirmed or GoCardlessState.PaidOut;
}
