using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless event, as listed by the API and as posted to the webhook in {"events":[...]}
/// </summary>
public class GoCardlessApiEvent
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("resource_type")]
    public string? ResourceType { get; set; }

    [JsonProperty("action")]
    public string? Action { get; set; }

    [JsonProperty("created_at")]
    public string? CreatedAt { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiLinks? Links { get; set; }

    [JsonProperty("details")]
    public GoCardlessApiEventDetails? Details { get; set; }
}

public class GoCardlessApiEventDetails
{
    [JsonProperty("cause")]
    public string? Cause { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("will_attempt_retry")]
    public bool? WillAttemptRetry { get; set; }
}
