namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// State of a GoCardless payment as the plug-in reads it
/// </summary>
public enum GoCardlessState
{
    Unknown = 0,
    InProgress = 10,
    Confirmed = 20,
    PaidOut = 30,
    Failed = 40,
    Cancelled = 50,
    ChargedBack = 60
}
