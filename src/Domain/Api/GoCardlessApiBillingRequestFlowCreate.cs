/*
 * Request body that opens the hosted authorisation page for an existing billing request.
 * RedirectUri and ExitUri are the store addresses the customer is sent back to after completing or
 * leaving the page. The optional language, currency lock, success-screen and prefilled customer
 * fields shape what that page shows.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

/// <summary>
/// Body of a billing request flow create (envelope "billing_request_flows")
/// </summary>
public class GoCardlessApiBillingRequestFlowCreate
{
    [JsonProperty("redirect_uri")]
    public string RedirectUri { get; set; }

    [JsonProperty("exit_uri")]
    public string ExitUri { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("lock_currency")]
    public bool? LockCurrency { get; set; }

    [JsonProperty("skip_success_screen")]
    public bool? SkipSuccessScreen { get; set; }

    [JsonProperty("prefilled_customer")]
    public GoCardlessApiPrefilledCustomer? PrefilledCustomer { get; set; }

    /// <summary>
    /// Links.BillingRequest must hold the id of a billing request that was already created, so the
    /// billing request is created before its flow.
    /// </summary>
    [JsonProperty("links")]
    public GoCardlessApiBillingRequestFlowLinks Links { get; set; }
}

public class GoCardlessApiBillingRequestFlowLinks
{
    [JsonProperty("billing_request")]
    public string BillingRequest { get; set; }
}

public class GoCardlessApiPrefilledCustomer
{
    [JsonProperty("given_name")]
    public string? GivenName { get; set; }

    [JsonProperty("family_name")]
    public string? FamilyName { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("address_line1")]
    public string? AddressLine1 { get; set; }

    [JsonProperty("address_line2")]
    public string? AddressLine2 { get; set; }

    [JsonProperty("city")]
    public string? City { get; set; }

    [JsonProperty("region")]
    public string? Region { get; set; }

    [JsonProperty("postal_code")]
    public string? PostalCode { get; set; }

    [JsonProperty("country_code")]
    public string? CountryCode { get; set; }

    [JsonProperty("company_name")]
    public string? CompanyName { get; set; }

    /// <summary>
    /// True only when all ten fields are null, empty or whitespace; for example a customer with
    /// just an email of " " gives true. JsonIgnore keeps this computed flag out of the request
    /// body.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => new[] { GivenName, FamilyName, Email, AddressLine1, AddressLine2, City, Region, PostalCode, CountryCode, CompanyName }
        .All(string.IsNullOrWhiteSpace);
}
