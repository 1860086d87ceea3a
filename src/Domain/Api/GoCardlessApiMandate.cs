using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless mandate (envelope "mandates")
/// </summary>
public class GoCardlessApiMandate
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }
}
