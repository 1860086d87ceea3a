namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// The amount, currency and payment type to charge for an order
/// </summary>
public class GoCardlessCharge
{
    public long AmountMinor { get; set; }

    public string CurrencyCode { get; set; }

    public bool Instant { get; set; }

    public string? Scheme { get; set; }
}
