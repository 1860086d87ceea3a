/*
 * Newtonsoft.Json models for reading a billing request; each JsonProperty maps an API snake_case
 * name onto a property. A field missing from the JSON leaves its property null. The payment and
 * mandate parts each carry their own scheme and links, so the ids of the payment or mandate
 * created through the request are read from those nested links rather than from the top-level
 * Links.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless billing request (envelope "billing_requests")
/// </summary>
public class GoCardlessApiBillingRequest
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("fallback_occurred")]
    public bool? FallbackOccurred { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiLinks? Links { get; set; }

    [JsonProperty("payment_request")]
    public GoCardlessApiBillingRequestPaymentRequest? PaymentRequest { get; set; }

    [JsonProperty("mandate_request")]
    public GoCardlessApiBillingRequestMandateRequest? MandateRequest { get; set; }
}

public class GoCardlessApiBillingRequestPaymentRequest
{
    [JsonProperty("scheme")]
    public string? Scheme { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiLinks? Links { get; set; }
}

public class GoCardlessApiBillingRequestMandateRequest
{
    [JsonProperty("scheme")]
    public string? Scheme { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiLinks? Links { get; set; }
}
