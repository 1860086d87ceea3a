// Stand-in for the GoCardless API: a sandbox on 127.0.0.1 (default port 5070) with the REST endpoints the plug-in calls,
// a hosted billing request flow page, scenario simulators and signed webhooks.
// Settings: --urls, --GoCardless:WebhookUrl, --GoCardless:WebhookSecret, --GoCardless:Tokens=tok1,tok2,
// --GoCardless:WebhookDelayMs, --GoCardless:RateLimit (or the same names as environment variables, GoCardless__WebhookUrl …).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GoCardlessStub;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5070");
builder.Services.AddHttpClient();
builder.Services.AddSingleton<Settings>();
builder.Services.AddSingleton<WebhookSender>();
builder.Services.AddSingleton<Bank>();

var app = builder.Build();
var settings = app.Services.GetRequiredService<Settings>();
var bank = app.Services.GetRequiredService<Bank>();
var rateWindows = new System.Collections.Concurrent.ConcurrentDictionary<string, (long Window, int Count)>();

// Request id, Bearer token and GoCardless-Version checks, and GoCardless error bodies for every API failure.
app.Use(async (context, next) =>
{
    var requestId = Guid.NewGuid().ToString();
    context.Response.Headers["X-Request-Id"] = requestId;
    try
    {
        if (!context.Request.Path.StartsWithSegments("/flow"))
        {
            var auth = context.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !settings.Accepts(auth[7..].Trim()))
                throw ApiException.Usage(401, "access_token_not_found", "Access token not found");
            var version = context.Request.Headers["GoCardless-Version"].ToString();
            if (version.Length == 0)
                throw ApiException.Usage(400, "missing_version_header", "Please specify a GoCardless-Version header");
            if (version != "2015-07-06")
                throw ApiException.Usage(400, "version_not_found", "The requested GoCardless-Version was not found");
            // Rate limit per token and minute.
            var window = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
            var used = rateWindows.AddOrUpdate(auth[7..].Trim(), _ => (window, 1), (_, w) => w.Window == window ? (window, w.Count + 1) : (window, 1)).Count;
            // Requests over the limit get 429 here, but this stub sets no RateLimit-Limit,
            // RateLimit-Remaining or RateLimit-Reset header on any response. GoCardless sends
            // these headers with its API responses, and the error text points to one of them.
            if (used > settings.RateLimit)
                throw ApiException.Usage(429, "rate_limit_exceeded", "You have exceeded the rate limit. See the RateLimit-Reset header for when you can retry.");
        }
        await next();
    }
    catch (Exception exception) when (exception is ApiException or JsonException)
    {
        var error = exception as ApiException ?? ApiException.Usage(400, "invalid_document_structure", "The request body is not valid JSON");
        context.Response.StatusCode = error.Code;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(error.Body(requestId).Text());
    }
});

// The JSON holds only the resource under its key, so /refunds, /events and /creditors come back
// without a meta object in this stub. GoCardless list responses also carry meta with the paging
// cursors and limit.
static IResult Answer(string key, JsonNode node, int status = 200) =>
    Results.Text(new JsonObject { [key] = node }.Text(), "application/json", Encoding.UTF8, status);

static async Task<JsonObject> Body(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? null
        : JsonNode.Parse(text) as JsonObject ?? throw ApiException.Usage(400, "invalid_document_structure", "The request body must be a JSON object");
}

async Task<IResult> Create(HttpRequest request, string key, Func<JsonObject, JsonObject> make)
{
    var body = (await Body(request))?[key] as JsonObject
        ?? throw ApiException.Usage(400, "invalid_document_structure", $"The request body must hold the resource under \"{key}\"");
    var idempotencyKey = request.Headers["Idempotency-Key"].ToString();
    if (idempotencyKey.Length > 128)
        throw ApiException.Usage(400, "idempotency_key_too_long", "The Idempotency-Key is longer than 128 characters");
    return Answer(key, bank.Create(key, idempotencyKey, () => make(body)), 201);
}

static bool Link(JsonObject resource, string name, IQueryCollection q, string key) => !q.ContainsKey(key) || Json.Str(resource["links"]?[name]) == q[key];

app.MapPost("/billing_requests", (HttpRequest r) => Create(r, "billing_requests", bank.CreateBillingRequest));
app.MapGet("/billing_requests/{id}", (string id) => Answer("billing_requests", bank.Read(id, "BRQ")));
app.MapPost("/billing_requests/{id}/actions/cancel", (string id) => Answer("billing_requests", bank.CancelBillingRequest(id)));
app.MapPost("/billing_request_flows", (HttpRequest r) => Create(r, "billing_request_flows", body => bank.CreateFlow(body, $"{r.Scheme}://{r.Host}")));
app.MapPost("/payments", (HttpRequest r) => Create(r, "payments", bank.CreatePayment));
app.MapGet("/payments/{id}", (string id) => Answer("payments", bank.Read(id, "PM")));
app.MapPost("/payments/{id}/actions/cancel", (string id) => Answer("payments", bank.CancelPayment(id)));
app.MapGet("/mandates/{id}", (string id) => Answer("mandates", bank.Read(id, "MD")));
app.MapPost("/mandates/{id}/actions/cancel", (string id) => Answer("mandates", bank.CancelMandate(id)));
app.MapPost("/refunds", (HttpRequest r) => Create(r, "refunds", bank.CreateRefund));
app.MapGet("/refunds/{id}", (string id) => Answer("refunds", bank.Read(id, "RF")));
app.MapGet("/refunds", (HttpRequest r) => Answer("refunds", bank.List("RF", e => Link(e, "payment", r.Query, "payment"), r.Query)));
// The events of one parent resource (parent_resource_type=payments&parent_resource_id=…), or of a payment (payment=…), and of an action.
app.MapGet("/events", (HttpRequest r) =>
{
    var q = r.Query;
    return Answer("events", bank.List("EV", e => Link(e, q["parent_resource_type"].ToString().TrimEnd('s'), q, "parent_resource_id")
        && Link(e, "payment", q, "payment") && (!q.ContainsKey("action") || Json.Str(e["action"]) == q["action"]), q));
});
app.MapGet("/creditors", () => Answer("creditors", new JsonArray(bank.Creditor.DeepClone())));
app.MapPost("/scenario_simulators/{name}/actions/run", async (string name, HttpRequest r) =>
{
    var body = await Body(r);
    return Answer("scenario_simulators", bank.Simulate(name, Json.Str(body?["data"]?["links"]?["resource"])));
});

// The hosted payment page a payer is sent to (authorisation_url): Approve or Exit.
static IResult Html(string title, string body, int status = 200) => Results.Content(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
    $"<body style=\"font-family:sans-serif;max-width:36em;margin:3em auto\"><p><small>GoCardless sandbox (stand-in)</small></p><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>",
    "text/html; charset=utf-8", Encoding.UTF8, status);

app.MapGet("/flow/{id}", (string id) =>
{
    JsonObject flow, br;
    try
    {
        (flow, br) = bank.Flow(id);
    }
    catch (ApiException)
    {
        return Html("Link not found", "<p>This payment link does not exist.</p>", 404);
    }
    string E(JsonNode node) => WebUtility.HtmlEncode(Json.Str(node) ?? "");
    var creditor = Json.Str(bank.Creditor["name"]);
    var status = Json.Str(br["status"]);
    if (status != "pending" || DateTime.Parse(Json.Str(flow["expires_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) < DateTime.UtcNow)
        return Html(creditor, $"<p>This payment link can no longer be used (billing request {E(br["id"])} is {E(status)}).</p>");
    var text = new StringBuilder();
    if (br["payment_request"] is JsonObject pr)
        text.Append($"<p>Pay <b>{(Json.Long(pr["amount"]) ?? 0) / 100m:0.00} {E(pr["currency"])}</b> now by bank transfer ({E(pr["scheme"])}): {E(pr["description"])}</p>");
    if (br["mandate_request"] is JsonObject mr)
        text.Append($"<p>Set up a Direct Debit mandate ({E(mr["scheme"])}, {E(mr["currency"])}) with {WebUtility.HtmlEncode(creditor)}.</p>");
    if (flow["prefilled_customer"] is JsonObject c)
        text.Append($"<p>Payer: {E(c["given_name"])} {E(c["family_name"])} {E(c["company_name"])} {E(c["email"])}</p>");
    text.Append($"<form method=\"post\" action=\"/flow/{E(flow["id"])}/approve\"><button type=\"submit\" name=\"approve\">Approve</button></form>");
    text.Append($"<form method=\"post\" action=\"/flow/{E(flow["id"])}/exit\"><button type=\"submit\" name=\"exit\">Exit</button></form>");
    return Html(creditor, text.ToString());
});
app.MapPost("/flow/{id}/approve", (string id) =>
{
    try
    {
        var flow = bank.Approve(id);
        return Json.Str(flow["redirect_uri"]) is { } uri ? Results.Redirect(uri) : Html("Done", "<p>Thank you, you can close this page.</p>");
    }
    catch (ApiException exception)
    {
        return Html("Not completed", $"<p>{WebUtility.HtmlEncode(exception.Message)}</p>", exception.Code);
    }
});
app.MapPost("/flow/{id}/exit", (string id) =>
{
    try
    {
        var (flow, _) = bank.Flow(id);
        return Json.Str(flow["exit_uri"]) is { } uri ? Results.Redirect(uri) : Html("Cancelled", "<p>You left without paying.</p>");
    }
    catch (ApiException exception)
    {
        return Html("Link not found", $"<p>{WebUtility.HtmlEncode(exception.Message)}</p>", exception.Code);
    }
});

app.MapFallback(() => { throw ApiException.Usage(404, "path_not_found", "The path was not recognised"); });

app.Run();
