namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Result of abandoning a payment attempt
/// </summary>
public enum GoCardlessCancelResult
{
    Completed = 0,
    NotOpen = 10,
    Cancelled = 20,
    Failed = 30
}
