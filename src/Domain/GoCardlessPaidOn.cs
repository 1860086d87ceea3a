namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// When an order is marked as paid
/// </summary>
public enum GoCardlessPaidOn
{
    Instantly = 0,
    Confirmed = 10,
    PaidOut = 20
}
