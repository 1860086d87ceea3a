namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Progress of creating a refund at GoCardless
/// </summary>
public enum GoCardlessProcessStatus
{
    Idle = 0,
    CreateRequested = 10
}
