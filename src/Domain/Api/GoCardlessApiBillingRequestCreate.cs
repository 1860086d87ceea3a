/*
 * Request bodies for creating a billing request, serialized by Newtonsoft.Json under the given
 * snake_case names. A request can carry a payment part, a mandate part or both, and each of them
 * and the envelope has its own metadata map.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// Body of a billing request create (envelope "billing_requests")
/// </summary>
public class GoCardlessApiBillingRequestCreate
{
    [JsonProperty("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }

    [JsonProperty("payment_request")]
    public GoCardlessApiPaymentRequestCreate? PaymentRequest { get; set; }

    [JsonProperty("mandate_request")]
    public GoCardlessApiMandateRequestCreate? MandateRequest { get; set; }

    [JsonProperty("fallback_enabled")]
    public bool? FallbackEnabled { get; set; }
}

public class GoCardlessApiPaymentRequestCreate
{
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// A whole number in the currency's minor unit, not a decimal: for example 12.34 GBP is sent as
    /// 1234.
    /// </summary>
    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }
}

public class GoCardlessApiMandateRequestCreate
{
    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("scheme")]
    public string? Scheme { get; set; }

    [JsonProperty("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }
}
