using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>GoCardless's side of the tests (its API, simulators, signed webhooks, its settings), paid orders and the host's task runner.</summary>
internal static class GoCardlessSide
{
    public static T Service<T>(this StoreFixture store) => store.Scope().ServiceProvider.GetRequiredService<T>();

    public static IGoCardlessTransactionService Rows(this StoreFixture store) => store.Service<IGoCardlessTransactionService>();

    /// <summary>The order's latest attempt.</summary>
    public static async Task<GoCardlessTransaction> AttemptAsync(this StoreFixture store, Guid orderGuid) =>
        (await store.Rows().GetTransactionsByOrderGuidAsync(orderGuid)).First();

    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    /// <summary>A webhook body as GoCardless sends it: {"events":[…]}, each event linked to its resource.</summary>
    public static string Events(params (string Id, string Type, string Action, string Resource)[] events) => new JsonObject
    {
        ["events"] = new JsonArray(events.Select(e => (JsonNode)new JsonObject
        {
            ["id"] = e.Id, ["created_at"] = DateTime.UtcNow.ToString("o"), ["resource_type"] = e.Type, ["action"] = e.Action,
            ["links"] = new JsonObject { [e.Type.TrimEnd('s')] = e.Resource }, ["details"] = new JsonObject { ["origin"] = "gocardless" }
        }).ToArray())
    }.ToJsonString();

    /// <summary>Posts a webhook signed with the secret (hex HMAC-SHA256 of the body), or unsigned when the secret is null.</summary>
    public static async Task<HttpStatusCode> PostWebhookAsync(string body, string secret = StoreFixture.WebhookSecret)
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, StoreFixture.HostUrl + "/GoCardlessPayment/Webhook")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        if (secret != null)
            request.Headers.Add("Webhook-Signature", Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body))));
        return (await client.SendAsync(request)).StatusCode;
    }

    /// <summary>Calls the GoCardless replacement as the merchant's own tools would, with the sandbox token.</summary>
    public static async Task<(HttpStatusCode Status, JsonNode Body)> SendAsync(string path, object body = null, string idempotencyKey = null)
    {
        using var client = new HttpClient { BaseAddress = new Uri(StoreFixture.ApiUrl) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", StoreFixture.Token);
        client.DefaultRequestHeaders.Add("GoCardless-Version", "2015-07-06");
        if (idempotencyKey != null)
            client.DefaultRequestHeaders.Add("Idempotency-Key", idempotencyKey);
        var response = body == null ? await client.GetAsync(path) : await client.PostAsync(path, JsonContent.Create(body));
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync()));
    }

    /// <summary>Calls the GoCardless replacement, which must answer with success.</summary>
    public static async Task<JsonNode> ApiAsync(string path, object body = null)
    {
        var (status, json) = await SendAsync(path, body);
        Assert.True((int)status is >= 200 and < 300, json.ToJsonString());
        return json;
    }

    public static Task SimulateAsync(string scenario, string resource) =>
        ApiAsync($"/scenario_simulators/{scenario}/actions/run", new { data = new { links = new { resource } } });

    /// <summary>Refunds a payment outside the store (as the GoCardless dashboard would); returns the refund's id.</summary>
    public static async Task<string> ExternalRefundAsync(string paymentId, long amount)
    {
        var refunded = (long)(await SendAsync($"/payments/{paymentId}")).Body["payments"]["amount_refunded"];
        var (status, body) = await SendAsync("/refunds", new { refunds = new { amount, total_amount_confirmation = refunded + amount, links = new { payment = paymentId } } });
        Assert.True(status == HttpStatusCode.Created, body.ToJsonString());
        return (string)body["refunds"]["id"];
    }

    /// <summary>Runs the work with a setting of the GoCardless replacement changed (e.g. GoCardless:WebhookUrl "" sends no webhooks).</summary>
    public static async Task WithApiSettingAsync(this StoreFixture store, string key, string value, Func<Task> work)
    {
        var configuration = store.Api.Services.GetRequiredService<IConfiguration>();
        var saved = configuration[key];
        configuration[key] = value;
        try
        {
            await work();
            await Task.Delay(1000);
        }
        finally { configuration[key] = saved; }
    }

    /// <summary>Places a 25.00 GBP order (in the customer's currency) and approves it on the GoCardless page; without comeBack the customer never
    /// returns to the store, with wait the customer stays on the pending page until the store moves on.</summary>
    public static async Task<(Guid Order, GoCardlessTransaction Attempt)> PayAsync(this StoreFixture store, bool approve = true, bool comeBack = true,
        bool wait = false, string currency = "GBP")
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync(currency);
        if (approve && comeBack)
            await shopper.OnGoCardlessPageAsync("approve");
        else if (approve)
        {
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            await browser.PostAsync(shopper.Url + "/approve", null);
        }
        if (wait)
            await shopper.LeavePendingPageAsync();
        return (orderGuid, Assert.Single(await store.Rows().GetTransactionsByOrderGuidAsync(orderGuid)));
    }

    /// <summary>Runs the plug-in's task as the admin's "Run now" does: the host's runner finds it by its type name.</summary>
    public static async Task RunTaskAsync(this StoreFixture store)
    {
        var started = DateTime.UtcNow;
        var task = await store.Service<IScheduleTaskService>().GetTaskByTypeAsync(GoCardlessDefaults.TaskType);
        using var admin = new Shopper();
        await admin.PostAsync($"/Admin/ScheduleTask/RunNow/{task.Id}");
        Assert.True((await store.Service<IScheduleTaskService>().GetTaskByIdAsync(task.Id)).LastSuccessUtc >= started, admin.Page);
    }

    public static async Task<bool> WaitAsync(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (await done())
                return true;
        return false;
    }

    /// <summary>Waits until the store has handled every event GoCardless has made so far about the attempt (its billing request,
    /// mandate, payment and refunds): then no webhook of it is on its way or half done.</summary>
    public static async Task<bool> EventsHandledAsync(this StoreFixture store, GoCardlessTransaction attempt)
    {
        var sent = new List<string>();
        foreach (var (type, id) in new[] { ("billing_requests", attempt.BillingRequestId), ("mandates", attempt.MandateId), ("payments", attempt.PaymentId) })
            if (id != null)
                sent.AddRange((await ApiAsync($"/events?parent_resource_type={type}&parent_resource_id={id}"))["events"].AsArray().Select(e => (string)e["id"]));
        return await WaitAsync(async () =>
        {
            foreach (var id in sent)
                if ((await store.Rows().GetEventByEventIdAsync(id))?.Result is null or GoCardlessEventResult.Received)
                    return false;
            return true;
        });
    }

    /// <summary>Puts the host's next run of the plug-in's task a minute off, as a run would, so that it cannot write or change
    /// anything while a test reads.</summary>
    public static async Task HoldTaskRunnerAsync(this StoreFixture store)
    {
        var tasks = store.Service<IScheduleTaskService>();
        var task = await tasks.GetTaskByTypeAsync(GoCardlessDefaults.TaskType);
        task.LastStartUtc = DateTime.UtcNow;
        await tasks.UpdateTaskAsync(task);
    }
}
