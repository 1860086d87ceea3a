namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Status of a GoCardless refund; Requested (0) is not yet accepted by GoCardless
/// </summary>
public enum GoCardlessRefundStatus
{
    Requested = 0,
    Accepted = 10,
    Paid = 20,
    Failed = 30
}
