/*
 * Request body for a payment collected on an existing mandate. Links.Mandate names the mandate,
 * Amount is in the minor unit of Currency, and the optional ChargeDate is a string.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// Body of a payment create on a mandate (envelope "payments")
/// </summary>
public class GoCardlessApiPaymentCreate
{
    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("charge_date")]
    public string? ChargeDate { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiPaymentLinks Links { get; set; }
}
