using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
///     Serialises raw GoCardless payload JSON into a form that is safe to store in
///     <c>Log.FullMessage</c> (surfaced to anyone with log-viewer access): consent wording,
///     customer identity, reference codes, token URLs and addresses are masked.
/// </summary>
public static class GoCardlessLogSanitizer
{
    private const string Mask = "***";
    //DateParseHandling.None keeps date strings exactly as received instead of letting
    //Newtonsoft convert them into DateTime values.
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

    private static readonly HashSet<string> RedactedWholeProperties = new HashSet<string>(
    [
        "personal_reference", "payer_name", "email", "phone_number",
        "company_registration_number"
    ], StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> NeutralisedProperties = new HashSet<string>(
    [
        "consent_parameters", "redirect_uri", "exit_uri", "links",
        "customer_billing_id", "mandate_reference", "metadata",
        "customer_billing_detail", "customer_billing_detail_snapshot", "billing_address",
        "address_line1", "address_line2", "address_line3", "city", "region", "postal_code",
        "given_name", "family_name"
    ], StringComparer.OrdinalIgnoreCase);

    public static string Sanitize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return json;

        JToken token;
        try
        {
            token = JsonConvert.DeserializeObject<JToken>(json, JsonSettings);
            if (token == null)
                return json;
        }
        catch
        {
            // Not JSON - truncate raw text rather than risk leaking it.
            return json.Length <= 200 ? json : json.Substring(0, 200) + "...(truncated)";
        }

        Walk(token);

        return token.ToString(Formatting.None);
    }

    private static void Walk(JToken token)
    {
        switch (token)
        {
            case JObject obj:
                foreach (var prop in obj.Properties().ToList())
                {
                    if (RedactedWholeProperties.Contains(prop.Name) && prop.Value.Type != JTokenType.Null)
                    {
                        prop.Value = Mask;
                    }
                    else if (NeutralisedProperties.Contains(prop.Name) && prop.Value.Type is JTokenType.String or JTokenType.Object)
                    {
                        //Replace the value but keep an explicit marker so triage knows a
                        //value was present.
                        prop.Value = Mask;
                    }
                    else
                    {
                        Walk(prop.Value);
                    }
                }
                break;

            case JArray arr:
                foreach (var item in arr)
                    Walk(item);
                break;
        }
    }
}
