/*
 * Models for reading a payment. Amount and AmountRefunded are longs in the minor unit of Currency,
 * so the part not yet refunded is their difference, e.g. 5000 − 1500 = 3500.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless payment (envelope "payments")
/// </summary>
public class GoCardlessApiPayment
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("amount_refunded")]
    public long AmountRefunded { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("scheme")]
    public string? Scheme { get; set; }

    /// <summary>
    /// Kept as the raw string from the API; no date parsing happens here.
    /// </summary>
    [JsonProperty("charge_date")]
    public string? ChargeDate { get; set; }

    [JsonProperty("metadata")]
    public IDictionary<string, string>? Metadata { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiPaymentLinks? Links { get; set; }
}

public class GoCardlessApiPaymentLinks
{
    [JsonProperty("mandate")]
    public string? Mandate { get; set; }
}
