// Stand-in for the GoCardless API: the in-memory account (billing requests, flows, mandates, payments, refunds, events).
using System.Globalization;
using System.Text.Json.Nodes;
using static GoCardlessStub.Json;

namespace GoCardlessStub;

public class Bank
{
    private static readonly string[] Chain = { "pending_submission", "submitted", "confirmed", "paid_out" };

    private static readonly Dictionary<string, (string Cause, string Text)> Steps = new()
    {
        ["submitted"] = ("payment_submitted", "Payment submitted to the banks. As a result, it can no longer be cancelled."),
        ["confirmed"] = ("payment_confirmed", "Enough time has passed since the payment was submitted for the banks to return an error, so this payment is now confirmed."),
        ["paid_out"] = ("payment_paid_out", "The payment has been paid out by GoCardless.")
    };

    private static readonly Dictionary<string, string> Schemes = new()
    {
        ["GBP"] = "bacs", ["EUR"] = "sepa_core", ["AUD"] = "becs", ["CAD"] = "pad",
        ["DKK"] = "betalingsservice", ["NZD"] = "becs_nz", ["SEK"] = "autogiro", ["USD"] = "ach"
    };

    private static readonly HashSet<string> Languages = new() { "da", "de", "en", "es", "fi", "fr", "it", "nb", "nl", "pt", "sv" };

    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _all = new();
    private readonly List<JsonObject> _events = new();
    private readonly Dictionary<string, string> _keys = new();
    private readonly WebhookSender _webhooks;
    private List<JsonObject> _batch;

    public Bank(WebhookSender webhooks)
    {
        _webhooks = webhooks;
        JsonObject Identifier(string scheme, string currency) => new() { ["scheme"] = scheme, ["currency"] = currency, ["status"] = "active" };
        Creditor = new JsonObject
        {
            ["id"] = NewId("CR"), ["name"] = "Sandbox Merchant Ltd", ["verification_status"] = "successful", ["can_create_refunds"] = true,
            ["scheme_identifiers"] = new JsonArray(Identifier("bacs", "GBP"), Identifier("sepa_core", "EUR"), Identifier("faster_payments", "GBP"))
        };
    }

    public JsonObject Creditor { get; }

    /// <summary>Runs one piece of work under the account lock; the events it records go out as one webhook.</summary>
    public T Do<T>(Func<T> work)
    {
        lock (_gate)
        {
            _batch = new List<JsonObject>();
            try { return work(); }
            finally
            {
                if (_batch.Count > 0)
                    _webhooks.Enqueue(_batch);
                _batch = null;
            }
        }
    }

    public JsonObject Read(string id, string prefix) => Do(() => Clone(Get(id, prefix)));

    /// <summary>Creates a resource once per Idempotency-Key; a repeat answers 409 naming the first resource.</summary>
    public JsonObject Create(string collection, string key, Func<JsonObject> make) => Do(() =>
    {
        if (!string.IsNullOrEmpty(key) && _keys.TryGetValue(collection + "\n" + key, out var existing))
            throw new ApiException(409, "invalid_state", "A resource has already been created with this idempotency key",
                new JsonObject
                {
                    ["reason"] = "idempotent_creation_conflict", ["message"] = "A resource has already been created with this idempotency key",
                    ["links"] = new JsonObject { ["conflicting_resource_id"] = existing }
                });
        var made = make();
        if (!string.IsNullOrEmpty(key))
            _keys[collection + "\n" + key] = (string)made["id"];
        return Clone(made);
    });

    /// <summary>The newest first page (up to limit, 50 unless given) of the events or of one kind of resource.</summary>
    public JsonArray List(string prefix, Func<JsonObject, bool> where, IQueryCollection query) => Do(() =>
    {
        // Cursor parameters such as after and before are ignored, so only the newest page can be
        // read, unlike GoCardless, which pages further with them.
        var limit = query.ContainsKey("limit") ? (int.TryParse(query["limit"], out var l) ? l : 0) : 50;
        if (limit is < 1 or > 500)
            throw ApiException.Invalid("/limit", "must be a number between 1 and 500");
        var items = (prefix == "EV" ? _events : _all.Values.Where(r => Id(r).StartsWith(prefix, StringComparison.Ordinal))).Where(where).Reverse();
        return new JsonArray(items.Take(limit).Select(i => (JsonNode)i.DeepClone()).ToArray());
    });

    public JsonObject CreateBillingRequest(JsonObject body)
    {
        var pr = body["payment_request"] as JsonObject;
        var mr = body["mandate_request"] as JsonObject;
        if (pr == null && mr == null)
            throw ApiException.Invalid("/billing_requests", "must have a payment_request or a mandate_request");
        JsonObject paymentRequest = null, mandateRequest = null;
        if (pr != null)
        {
            var amount = Long(pr["amount"]);
            if (amount is null or <= 0)
                throw ApiException.Invalid("/billing_requests/payment_request/amount", "must be a whole number of minor units greater than 0");
            var currency = Str(pr["currency"])?.ToUpperInvariant();
            if (currency is not ("GBP" or "EUR"))
                throw ApiException.Invalid("/billing_requests/payment_request/currency", "is not supported for Instant Bank Pay (GBP or EUR)");
            paymentRequest = new JsonObject
            {
                ["description"] = Str(pr["description"]), ["currency"] = currency, ["amount"] = amount,
                ["scheme"] = Str(pr["scheme"]) ?? (currency == "GBP" ? "faster_payments" : "sepa_credit_transfer"),
                ["metadata"] = Metadata(pr["metadata"], "/billing_requests/payment_request/metadata"), ["links"] = new JsonObject { ["payment"] = null }
            };
        }
        if (mr != null)
        {
            var currency = Str(mr["currency"])?.ToUpperInvariant();
            if (currency == null || !Schemes.TryGetValue(currency, out var scheme))
                throw ApiException.Invalid("/billing_requests/mandate_request/currency", "is not a supported Direct Debit currency");
            if (Str(mr["scheme"]) is { } given && !string.Equals(given, scheme, StringComparison.OrdinalIgnoreCase))
                throw ApiException.Invalid("/billing_requests/mandate_request/scheme", $"does not match the currency {currency}");
            mandateRequest = new JsonObject
            {
                ["currency"] = currency, ["scheme"] = scheme,
                ["metadata"] = Metadata(mr["metadata"], "/billing_requests/mandate_request/metadata"), ["links"] = new JsonObject { ["mandate"] = null }
            };
        }
        var fallback = body["fallback_enabled"] is JsonValue f && f.TryGetValue<bool>(out var on) && on;
        if (fallback && paymentRequest == null)
            throw ApiException.Invalid("/billing_requests/fallback_enabled", "can only be used with a payment_request");
        // The customer is only a generated id and no customer resource is stored, so it cannot be
        // read back, unlike GoCardless, which keeps a customer record for the billing request.
        var br = Add(new JsonObject
        {
            ["id"] = NewId("BRQ"), ["created_at"] = Now(), ["status"] = "pending", ["payment_request"] = paymentRequest, ["mandate_request"] = mandateRequest,
            ["metadata"] = Metadata(body["metadata"], "/billing_requests/metadata"), ["fallback_enabled"] = fallback, ["fallback_occurred"] = false,
            ["links"] = new JsonObject { ["customer"] = NewId("CU"), ["payment_request_payment"] = null, ["mandate_request_mandate"] = null }
        });
        Event(br, "created", "billing_request_created", "This billing request has been created.");
        return br;
    }

    public JsonObject CancelBillingRequest(string id) => Do(() =>
    {
        var br = Get(id, "BRQ");
        if (Status(br) is not ("pending" or "ready_to_fulfil"))
            throw ApiException.State("cancellation_failed", $"The billing request is {Status(br)}, so it cannot be cancelled.");
        br["status"] = "cancelled";
        Event(br, "cancelled", "billing_request_cancelled", "This billing request has been cancelled.");
        return Clone(br);
    });

    public JsonObject CreateFlow(JsonObject body, string baseUrl)
    {
        var brId = Str(body["links"]?["billing_request"]);
        if (string.IsNullOrWhiteSpace(brId))
            throw ApiException.Invalid("/billing_request_flows/links/billing_request", "can't be blank");
        if (!_all.TryGetValue(brId, out var br) || !brId.StartsWith("BRQ", StringComparison.Ordinal))
            throw ApiException.Invalid("/billing_request_flows/links/billing_request", "does not exist");
        if (Status(br) != "pending")
            throw ApiException.State("billing_request_not_pending", $"The billing request is {Status(br)}, so no flow can be created for it.");
        foreach (var name in new[] { "redirect_uri", "exit_uri" })
            if (Str(body[name]) is { } uri && !(Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme is "http" or "https"))
                throw ApiException.Invalid("/billing_request_flows/" + name, "must be an absolute http or https URL");
        var language = Str(body["language"]);
        if (language != null && !Languages.Contains(language))
            throw ApiException.Invalid("/billing_request_flows/language", "is not a supported language");
        var id = NewId("BRF");
        // The authorisation URL points at this server's own /flow/ page instead of a page hosted
        // by GoCardless, and approving there fulfils the request at once with no bank step.
        var flow = Add(new JsonObject
        {
            ["id"] = id, ["created_at"] = Now(), ["authorisation_url"] = baseUrl + "/flow/" + id,
            ["expires_at"] = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["redirect_uri"] = Str(body["redirect_uri"]), ["exit_uri"] = Str(body["exit_uri"]), ["language"] = language,
            ["prefilled_customer"] = Clone(body["prefilled_customer"]), ["links"] = new JsonObject { ["billing_request"] = brId }
        });
        Event(br, "flow_created", "billing_request_flow_created", "A billing request flow has been created against this billing request.");
        return flow;
    }

    /// <summary>What the hosted page shows: the flow and its billing request.</summary>
    public (JsonObject Flow, JsonObject BillingRequest) Flow(string id) => Do(() =>
    {
        var flow = Get(id, "BRF");
        return (Clone(flow), Clone(Get(Str(flow["links"]["billing_request"]), "BRQ")));
    });

    /// <summary>The payer approved on the hosted page: fulfil the billing request the flow belongs to.</summary>
    public JsonObject Approve(string flowId) => Do(() =>
    {
        var flow = Get(flowId, "BRF");
        if (DateTime.Parse(Str(flow["expires_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) < DateTime.UtcNow)
            throw ApiException.State("billing_request_flow_expired", "This billing request flow has expired.");
        Fulfil(Get(Str(flow["links"]["billing_request"]), "BRQ"));
        return Clone(flow);
    });

    /// <summary>Creates the mandate and/or the confirmed instant payment, then marks the request fulfilled.</summary>
    private void Fulfil(JsonObject br)
    {
        if (Status(br) is not ("pending" or "ready_to_fulfil"))
            throw ApiException.State("billing_request_not_pending", $"The billing request is {Status(br)}, so it cannot be fulfilled.");
        var links = (JsonObject)br["links"];
        var eventLinks = new JsonObject { ["customer"] = Str(links["customer"]) };
        if (br["mandate_request"] is JsonObject mr)
        {
            var mandate = Add(new JsonObject
            {
                ["id"] = NewId("MD"), ["created_at"] = Now(), ["status"] = "pending_submission", ["scheme"] = Str(mr["scheme"]),
                ["next_possible_charge_date"] = Day(DateTime.UtcNow.AddDays(4)), ["links"] = new JsonObject { ["customer"] = Str(links["customer"]) }
            });
            mr["links"]["mandate"] = Id(mandate);
            links["mandate_request_mandate"] = Id(mandate);
            eventLinks["mandate_request_mandate"] = Id(mandate);
            Event(mandate, "created", "mandate_created", "Mandate created by a billing request.");
        }
        if (br["payment_request"] is JsonObject pr)
        {
            var payment = NewPayment(Long(pr["amount"]).Value, Str(pr["currency"]), Clone(pr["metadata"]), Str(pr["scheme"]), null, Day(DateTime.UtcNow));
            pr["links"]["payment"] = Id(payment);
            links["payment_request_payment"] = Id(payment);
            eventLinks["payment_request_payment"] = Id(payment);
            Event(payment, "created", "payment_created", "Payment created by a billing request.");
            Advance(payment, "confirmed");
        }
        br["status"] = "fulfilled";
        Event(br, "fulfilled", "billing_request_fulfilled", "This billing request has been fulfilled, and the resources have been created.", null, eventLinks);
    }

    public JsonObject CreatePayment(JsonObject body)
    {
        var mandateId = Str(body["links"]?["mandate"]);
        if (string.IsNullOrWhiteSpace(mandateId))
            throw ApiException.Invalid("/payments/links/mandate", "can't be blank");
        if (!_all.TryGetValue(mandateId, out var mandate) || !mandateId.StartsWith("MD", StringComparison.Ordinal))
            throw ApiException.Invalid("/payments/links/mandate", "does not exist");
        if (Status(mandate) is "cancelled" or "failed" or "expired" or "consumed" or "blocked")
            throw ApiException.State("mandate_is_inactive", $"The mandate is {Status(mandate)}, so no payment can be created against it.");
        var amount = Long(body["amount"]);
        if (amount is null or <= 0)
            throw ApiException.Invalid("/payments/amount", "must be a whole number of minor units greater than 0");
        var currency = Str(body["currency"])?.ToUpperInvariant();
        if (currency == null || !Schemes.TryGetValue(currency, out var scheme) || scheme != Str(mandate["scheme"]))
            throw ApiException.Invalid("/payments/currency", "must match the currency of the mandate's scheme");
        var earliest = Str(mandate["next_possible_charge_date"]);
        var chargeDate = Str(body["charge_date"]) ?? earliest;
        if (!DateTime.TryParseExact(chargeDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw ApiException.Invalid("/payments/charge_date", "must be a date (YYYY-MM-DD)");
        if (string.CompareOrdinal(chargeDate, earliest) < 0)
            throw ApiException.Invalid("/payments/charge_date", $"must be on or after the mandate's next_possible_charge_date {earliest}");
        var payment = NewPayment(amount.Value, currency, Metadata(body["metadata"], "/payments/metadata"), scheme, mandateId, chargeDate);
        Event(payment, "created", "payment_created", "Payment created via the API.");
        return payment;
    }

    public JsonObject CancelPayment(string id) => Do(() =>
    {
        var payment = Get(id, "PM");
        if (Status(payment) is not ("pending_submission" or "pending_customer_approval"))
            throw ApiException.State("cancellation_failed", $"The payment is {Status(payment)}, so it can no longer be cancelled.");
        payment["status"] = "cancelled";
        Event(payment, "cancelled", "payment_cancelled", "The payment was cancelled.");
        return Clone(payment);
    });

    public JsonObject CancelMandate(string id) => Do(() =>
    {
        var mandate = Get(id, "MD");
        if (Status(mandate) is not ("pending_customer_approval" or "pending_submission" or "submitted" or "active" or "suspended_by_payer"))
            throw ApiException.State("cancellation_failed", $"The mandate is {Status(mandate)}, so it cannot be cancelled.");
        mandate["status"] = "cancelled";
        Event(mandate, "cancelled", "mandate_cancelled", "The mandate was cancelled at your request.");
        CancelPayments(mandate, "mandate_cancelled", "The mandate for this payment was cancelled at your request.");
        return Clone(mandate);
    });

    public JsonObject CreateRefund(JsonObject body)
    {
        var paymentId = Str(body["links"]?["payment"]);
        if (string.IsNullOrWhiteSpace(paymentId))
            throw ApiException.Invalid("/refunds/links/payment", "can't be blank");
        if (!_all.TryGetValue(paymentId, out var payment) || !paymentId.StartsWith("PM", StringComparison.Ordinal))
            throw ApiException.Invalid("/refunds/links/payment", "does not exist");
        if (Status(payment) is not ("confirmed" or "paid_out"))
            throw ApiException.State("refund_payment_invalid_state", $"The payment is {Status(payment)}; refunds need a confirmed or paid out payment.");
        var refunds = _all.Values.Where(r => Id(r).StartsWith("RF", StringComparison.Ordinal) && Str(r["links"]["payment"]) == paymentId).ToList();
        if (refunds.Count >= 5)
            throw ApiException.State("number_of_refunds_exceeded", "Five refunds have already been created against this payment.");
        var amount = Long(body["amount"]);
        if (amount is null or <= 0)
            throw ApiException.Invalid("/refunds/amount", "must be a whole number of minor units greater than 0");
        var total = refunds.Where(r => Status(r) != "bounced").Sum(r => Long(r["amount"]) ?? 0) + amount.Value;
        if (total > Long(payment["amount"]))
            throw ApiException.Invalid("/refunds/amount", "exceeds the amount of the payment that is left to refund");
        var confirmation = Long(body["total_amount_confirmation"]);
        if (confirmation == null)
            throw ApiException.Invalid("/refunds/total_amount_confirmation", "can't be blank when links[payment] is given");
        if (confirmation != total)
            throw ApiException.State("total_amount_confirmation_invalid",
                $"The total_amount_confirmation ({confirmation}) does not match the total refunded for the payment including this refund ({total}).");
        var refund = Add(new JsonObject
        {
            ["id"] = NewId("RF"), ["created_at"] = Now(), ["amount"] = amount, ["currency"] = Str(payment["currency"]), ["status"] = "created",
            ["metadata"] = Metadata(body["metadata"], "/refunds/metadata"), ["links"] = new JsonObject { ["payment"] = paymentId }
        });
        payment["amount_refunded"] = total;
        Event(refund, "created", "refund_created", "The refund has been created, and will be submitted in the next batch.");
        return refund;
    }

    /// <summary>
    /// Only these eight scenarios exist here, where GoCardless offers many more; any other name
    /// answers 404.
    /// </summary>
    public static readonly string[] Simulators =
    {
        "payment_confirmed", "payment_paid_out", "payment_failed", "payment_charged_back", "mandate_activated", "mandate_failed", "refund_paid", "refund_bounced"
    };

    /// <summary>
    /// Payments, mandates and refunds move on only through these scenarios or through fulfilment;
    /// nothing here advances them over time as GoCardless does.
    /// </summary>
    public JsonObject Simulate(string name, string id) => Do(() =>
    {
        if (!Simulators.Contains(name))
            throw ApiException.Usage(404, "resource_not_found", $"Scenario simulator '{name}' does not exist");
        if (string.IsNullOrWhiteSpace(id))
            throw ApiException.Invalid("/data/links/resource", "can't be blank");
        var kind = name[..name.IndexOf('_')];
        var resource = Get(id, kind switch { "payment" => "PM", "mandate" => "MD", _ => "RF" });
        var status = Status(resource);
        switch (name)
        {
            case "payment_confirmed" or "payment_paid_out":
                var target = name["payment_".Length..];
                Require(resource, name, Array.IndexOf(Chain, status) is var at && at >= 0 && at < Array.IndexOf(Chain, target));
                Advance(resource, target);
                break;
            case "payment_failed":
                Require(resource, name, status is "pending_submission" or "submitted");
                Advance(resource, "submitted");
                resource["status"] = "failed";
                Event(resource, "failed", "insufficient_funds", "The customer's account had insufficient funds to make this payment.",
                    new JsonObject { ["will_attempt_retry"] = false });
                break;
            case "payment_charged_back":
                Require(resource, name, Chain.Contains(status));
                Advance(resource, "paid_out");
                resource["status"] = "charged_back";
                Event(resource, "charged_back", "authorisation_disputed", "The customer has disputed having been notified of this Direct Debit, or having authorised it.");
                break;
            case "mandate_activated":
                Require(resource, name, status is "pending_submission" or "submitted");
                Activate(resource);
                break;
            case "mandate_failed":
                Require(resource, name, status is "pending_submission" or "submitted");
                resource["status"] = "failed";
                Event(resource, "failed", "invalid_bank_details", "The specified bank account does not exist or was closed.");
                CancelPayments(resource, "mandate_failed", "The mandate for this payment failed.");
                break;
            case "refund_paid":
                Require(resource, name, status is "created" or "pending_submission" or "submitted");
                resource["status"] = "paid";
                Event(resource, "paid", "refund_paid", "The refund has been paid to your customer.");
                break;
            default:
                Require(resource, name, status is "created" or "pending_submission" or "submitted" or "paid");
                resource["status"] = "bounced";
                var payment = _all[Str(resource["links"]["payment"])];
                payment["amount_refunded"] = Long(payment["amount_refunded"]) - Long(resource["amount"]);
                Event(resource, "bounced", "refund_bounced", "The refund bounced and the funds have been returned to you.");
                break;
        }
        return new JsonObject { ["id"] = name };
    });

    private static string Id(JsonObject resource) => (string)resource["id"];

    private static string Status(JsonObject resource) => (string)resource["status"];

    private JsonObject Add(JsonObject resource) => _all[Id(resource)] = resource;

    private JsonObject Get(string id, string prefix) =>
        id != null && id.StartsWith(prefix, StringComparison.Ordinal) && _all.TryGetValue(id, out var found) ? found : throw ApiException.NotFound();

    private static void Require(JsonObject resource, string scenario, bool ok)
    {
        if (!ok)
            throw ApiException.State("invalid_state", $"{Id(resource)} is {Status(resource)}, so the {scenario} scenario cannot run on it.");
    }

    private JsonObject NewPayment(long amount, string currency, JsonObject metadata, string scheme, string mandate, string chargeDate) => Add(new JsonObject
    {
        ["id"] = NewId("PM"), ["created_at"] = Now(), ["charge_date"] = chargeDate, ["amount"] = amount, ["amount_refunded"] = 0L,
        ["currency"] = currency, ["status"] = "pending_submission", ["scheme"] = scheme, ["metadata"] = metadata ?? new JsonObject(),
        ["links"] = new JsonObject { ["mandate"] = mandate }
    });

    /// <summary>Moves a payment along pending_submission → submitted → confirmed → paid_out, one event per step.
    /// A Direct Debit payment needs an active mandate; ACH, BECS, BECS NZ and SEPA mandates activate with their first payment.</summary>
    private void Advance(JsonObject payment, string target)
    {
        if (Str(payment["links"]["mandate"]) is { } mandateId && _all[mandateId] is var mandate && Status(mandate) != "active")
        {
            if (Status(mandate) is not ("pending_submission" or "submitted") || Str(mandate["scheme"]) is not ("ach" or "becs" or "becs_nz" or "sepa_core"))
                throw ApiException.State("invalid_state", $"The payment's mandate {mandateId} is {Status(mandate)}; it must be active first (run mandate_activated).");
            Activate(mandate);
        }
        for (var i = Array.IndexOf(Chain, Status(payment)) + 1; i <= Array.IndexOf(Chain, target); i++)
        {
            payment["status"] = Chain[i];
            Event(payment, Chain[i], Steps[Chain[i]].Cause, Steps[Chain[i]].Text);
        }
    }

    private void Activate(JsonObject mandate)
    {
        if (Status(mandate) == "pending_submission")
        {
            mandate["status"] = "submitted";
            Event(mandate, "submitted", "mandate_submitted", "The mandate has been submitted to the banks.");
        }
        mandate["status"] = "active";
        mandate["next_possible_charge_date"] = Day(DateTime.UtcNow.AddDays(2));
        Event(mandate, "active", "mandate_activated",
            "The time window after submission for the banks to refuse a mandate has ended without any errors being received, so this mandate is now active.");
    }

    private void CancelPayments(JsonObject mandate, string cause, string text)
    {
        foreach (var payment in _all.Values.Where(r => Id(r).StartsWith("PM", StringComparison.Ordinal) && Str(r["links"]["mandate"]) == Id(mandate)
                     && Status(r) is "pending_submission" or "pending_customer_approval").ToList())
        {
            payment["status"] = "cancelled";
            Event(payment, "cancelled", cause, text);
        }
    }

    /// <summary>Records an event for a resource (and queues it for the webhook of the current piece of work).</summary>
    private void Event(JsonObject resource, string action, string cause, string description, JsonObject more = null, JsonObject links = null)
    {
        var id = Id(resource);
        var (type, key) = id[..2] switch { "PM" => ("payments", "payment"), "MD" => ("mandates", "mandate"), "RF" => ("refunds", "refund"), _ => ("billing_requests", "billing_request") };
        var eventLinks = new JsonObject { [key] = id };
        if (type == "refunds")
            eventLinks["payment"] = Str(resource["links"]["payment"]);
        foreach (var (name, value) in links ?? new JsonObject())
            eventLinks[name] = value?.DeepClone();
        var details = new JsonObject { ["cause"] = cause, ["description"] = description };
        foreach (var (name, value) in more ?? new JsonObject())
            details[name] = value?.DeepClone();
        var created = new JsonObject
        {
            ["id"] = NewId("EV"), ["created_at"] = Now(), ["resource_type"] = type, ["action"] = action, ["links"] = eventLinks, ["details"] = details
        };
        _events.Add(created);
        _batch?.Add(created);
    }
}
