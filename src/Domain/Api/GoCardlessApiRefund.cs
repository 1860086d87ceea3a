/*
 * Models for reading a refund. Links.Payment gives the id of the refunded payment, Amount is in
 * the minor unit of Currency, and Metadata is the same string-to-string map that create bodies
 * send.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless refund (envelope "refunds")
/// </summary>
public class GoCardlessApiRefund
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("metadata")]
    public IDictionary<string, string>? Metadata { get; set; }

    [JsonProperty("links")]
    public GoCardlessApiRefundLinks? Links { get; set; }
}

public class GoCardlessApiRefundLinks
{
    [JsonProperty("payment")]
    public string? Payment { get; set; }
}
