using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// The "links" object of GoCardless resources and events: ids of the related resources
/// </summary>
public class GoCardlessApiLinks
{
    [JsonProperty("payment")]
    public string? Payment { get; set; }

    [JsonProperty("mandate")]
    public string? Mandate { get; set; }

    [JsonProperty("billing_request")]
    public string? BillingRequest { get; set; }

    [JsonProperty("refund")]
    public string? Refund { get; set; }

    [JsonProperty("customer")]
    public string? Customer { get; set; }

    [JsonProperty("mandate_request_mandate")]
    public string? MandateRequestMandate { get; set; }

    [JsonProperty("payment_request_payment")]
    public string? PaymentRequestPayment { get; set; }
}
