using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless billing request flow, the hosted authorisation page (envelope "billing_request_flows")
/// </summary>
public class GoCardlessApiBillingRequestFlow
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("authorisation_url")]
    public string? AuthorisationUrl { get; set; }

    [JsonProperty("expires_at")]
    public string? ExpiresAt { get; set; }
}
