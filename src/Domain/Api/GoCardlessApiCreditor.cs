/*
 * Models for reading the creditor list: the account's verification status, whether refunds can be
 * created, and its scheme identifiers, each naming a scheme with its status and currency.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// A GoCardless creditor, the merchant account behind the access token
/// </summary>
public class GoCardlessApiCreditor
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("verification_status")]
    public string? VerificationStatus { get; set; }

    /// <summary>
    /// Nullable, so an answer without this field stays null and is told apart from an explicit
    /// false.
    /// </summary>
    [JsonProperty("can_create_refunds")]
    public bool? CanCreateRefunds { get; set; }

    [JsonProperty("scheme_identifiers")]
    public List<GoCardlessApiSchemeIdentifier>? SchemeIdentifiers { get; set; }
}

public class GoCardlessApiSchemeIdentifier
{
    [JsonProperty("scheme")]
    public string? Scheme { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }
}
