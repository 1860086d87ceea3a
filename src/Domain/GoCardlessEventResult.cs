namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Processing result of a stored webhook event
/// </summary>
public enum GoCardlessEventResult
{
    Received = 0,
    Deferred = 10,
    Processed = 20,
    Ignored = 30,
    Failed = 40
}
