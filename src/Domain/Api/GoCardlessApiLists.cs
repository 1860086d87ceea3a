using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// One page of GET /refunds
/// </summary>
public class GoCardlessApiRefundList
{
    [JsonProperty("refunds")]
    public IList<GoCardlessApiRefund>? Refunds { get; set; }
}

/// <summary>
/// One page of GET /events
/// </summary>
public class GoCardlessApiEventList
{
    [JsonProperty("events")]
    public IList<GoCardlessApiEvent>? Events { get; set; }
}

/// <summary>
/// One page of GET /creditors
/// </summary>
public class GoCardlessApiCreditorList
{
    [JsonProperty("creditors")]
    public IList<GoCardlessApiCreditor>? Creditors { get; set; }
}
