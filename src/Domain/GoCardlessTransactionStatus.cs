namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Status of a GoCardless payment attempt
/// </summary>
public enum GoCardlessTransactionStatus
{
    Unknown = 0,
    Created = 10,
    Fulfilled = 20,
    PaymentPending = 30,
    Confirmed = 40,
    PaidOut = 50,
    Failed = 60,
    Cancelled = 70,
    ChargedBack = 80,
    Abandoned = 90,
    Expired = 100
}
