using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// Body of a refund create (envelope "refunds"); total_amount_confirmation is the sum of the earlier refunds plus this one
/// </summary>
public class GoCardlessApiRefundCreate
{
    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("total_amount_confirmation")]
    public long? TotalAmountConfirmation { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiRefundLinks Links { get; set; }
}
