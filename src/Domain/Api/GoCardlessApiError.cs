using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// Body of a GoCardless error answer: {"error":{...}}
/// </summary>
public class GoCardlessApiErrorEnvelope
{
    [JsonProperty("error")]
    public GoCardlessApiError? Error { get; set; }
}

public class GoCardlessApiError
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("errors")]
    public IList<GoCardlessApiErrorItem>? Errors { get; set; }

    [JsonProperty("request_id")]
    public string? RequestId { get; set; }
}

/// <summary>
/// One entry of an error's "errors": a reason (or a field and request pointer for validation errors)
/// </summary>
public class GoCardlessApiErrorItem
{
    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("field")]
    public string? Field { get; set; }

    [JsonProperty("request_pointer")]
    public string? RequestPointer { get; set; }

    [JsonProperty("links")]
    public IDictionary<string, string>? Links { get; set; }

    [JsonProperty("metadata")]
    public JObject? Metadata { get; set; }
}
