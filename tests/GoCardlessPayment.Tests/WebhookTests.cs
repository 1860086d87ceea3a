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
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>GoCardless's side of the webhook and reconciliation tests (signed webhooks, simulators, its settings) and the host's task runner.</summary>
internal static class GoCardlessSide
{
    public static T Service<T>(this StoreFixture store) => store.Scope().ServiceProvider.GetRequiredService<T>();

    public static IGoCardlessTransactionService Rows(this StoreFixture store) => store.Service<IGoCardlessTransactionService>();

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

    /// <summary>Calls the GoCardless replacement with the sandbox token.</summary>
    public static async Task<JsonNode> ApiAsync(string path, object body = null)
    {
        using var client = new HttpClient { BaseAddress = new Uri(StoreFixture.ApiUrl) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", StoreFixture.Token);
        client.DefaultRequestHeaders.Add("GoCardless-Version", "2015-07-06");
        var response = body == null ? await client.GetAsync(path) : await client.PostAsync(path, JsonContent.Create(body));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text);
    }

    public static Task SimulateAsync(string scenario, string resource) =>
        ApiAsync($"/scenario_simulators/{scenario}/actions/run", new { data = new { links = new { resource } } });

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

    /// <summary>Places a 25.00 GBP order and approves it on the GoCardless page; without comeBack the customer never returns to the store.</summary>
    public static async Task<(Guid Order, GoCardlessTransaction Attempt)> PayAsync(this StoreFixture store, bool approve = true, bool comeBack = true)
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        if (approve && comeBack)
            await shopper.OnGoCardlessPageAsync("approve");
        else if (approve)
        {
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            await browser.PostAsync(shopper.Url + "/approve", null);
        }
        return (orderGuid, (await store.Rows().GetTransactionsByOrderGuidAsync(orderGuid)).First());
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
}

/// <summary>The webhook: signed requests store each event once and move orders, attempts and refunds on; the refusals.</summary>
[Collection(StoreCollection.Name)]
public class WebhookTests(StoreFixture store)
{
    private Task<bool> PaymentStatusIsAsync(Guid orderGuid, PaymentStatus status) =>
        GoCardlessSide.WaitAsync(async () => (await store.GetOrderAsync(orderGuid)).PaymentStatus == status);

    [Fact]
    public async Task PaidOutWebhookPaysTheOrderWhenPaidOnSaysPaidOut() =>
        await store.WithSettingsAsync(s => s.PaidOn = GoCardlessPaidOn.PaidOut, async () =>
        {
            var (orderGuid, attempt) = await store.PayAsync();
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);

            await GoCardlessSide.SimulateAsync("payment_paid_out", attempt.PaymentId);

            Assert.True(await PaymentStatusIsAsync(orderGuid, PaymentStatus.Paid));
            var paidOut = (await GoCardlessSide.ApiAsync($"/events?payment={attempt.PaymentId}&action=paid_out"))["events"][0];
            Assert.Equal(GoCardlessEventResult.Processed, (await store.Rows().GetEventByEventIdAsync((string)paidOut["id"])).Result);
        });

    [Theory]
    [InlineData("mandate_activated payment_failed", "failed", true)]
    [InlineData("mandate_failed", "is failed|was cancelled", true)]
    [InlineData("mandate_activated payment_paid_out payment_charged_back", "was charged back", false)]
    public async Task FailureWebhooksWriteTheOrderNotesAndTellTheCustomerOfAnUnpaidOrder(string scenarios, string notes, bool customerTold) =>
        await store.WithSettingsAsync(s => s.PaymentFlow = GoCardlessPaymentFlow.DirectDebit, async () =>
        {
            var (orderGuid, attempt) = await store.PayAsync();
            foreach (var scenario in scenarios.Split(' '))
            {
                await GoCardlessSide.SimulateAsync(scenario, scenario.StartsWith("mandate") ? attempt.MandateId : attempt.PaymentId);
                await Task.Delay(500);
            }

            var orderId = (await store.GetOrderAsync(orderGuid)).Id;
            var orders = store.Service<IOrderService>();
            Assert.True(await GoCardlessSide.WaitAsync(async () =>
            {
                var written = await orders.GetOrderNotesByOrderIdAsync(orderId);
                return notes.Split('|').All(note => written.Any(n => n.Note.Contains(attempt.Reference) && n.Note.Contains(note)));
            }), notes);
            var failedText = await store.Service<ILocalizationService>().GetResourceAsync("Plugins.Payments.GoCardlessPayment.Notes.PaymentFailed");
            Assert.Equal(customerTold, (await orders.GetOrderNotesByOrderIdAsync(orderId, true)).Any(n => n.Note == failedText));
            if (scenarios == "mandate_failed")
                Assert.Equal("failed", (await store.Rows().GetTransactionByIdAsync(attempt.Id)).MandateStatus);
        });

    [Fact]
    public async Task FulfilledBillingRequestWebhookPaysTheOrderOfACustomerWhoNeverCameBack()
    {
        var (orderGuid, _) = await store.PayAsync(comeBack: false);
        Assert.True(await PaymentStatusIsAsync(orderGuid, PaymentStatus.Paid));
    }

    [Fact]
    public async Task RefundWebhooksBookAnExternalRefundAndFailItWhenItBounces()
    {
        var (orderGuid, attempt) = await store.PayAsync();
        var refundId = (string)(await GoCardlessSide.ApiAsync("/refunds",
            new { refunds = new { amount = 500, total_amount_confirmation = 500, links = new { payment = attempt.PaymentId } } }))["refunds"]["id"];

        Assert.True(await GoCardlessSide.WaitAsync(async () => (await store.GetOrderAsync(orderGuid)).RefundedAmount == 5m));
        Assert.True((await store.Rows().GetRefundByRefundIdAsync(refundId)).IsExternal);

        await GoCardlessSide.SimulateAsync("refund_bounced", refundId);
        Assert.True(await GoCardlessSide.WaitAsync(async () => (await store.Rows().GetRefundByRefundIdAsync(refundId)).Status == GoCardlessRefundStatus.Failed));
    }

    [Theory]
    [InlineData("not json {0}", "payments", HttpStatusCode.BadRequest)]
    [InlineData("{{\"data\":{0}}}", "payments", HttpStatusCode.BadRequest)]
    [InlineData("{0}", "payouts", HttpStatusCode.NoContent)]
    public async Task UnreadableBodiesAndUnsupportedResourcesAreNotStored(string body, string resourceType, HttpStatusCode status)
    {
        var id = GoCardlessSide.NewId("EV");
        Assert.Equal(status, await GoCardlessSide.PostWebhookAsync(string.Format(body, GoCardlessSide.Events((id, resourceType, "paid", GoCardlessSide.NewId("PM"))))));
        Assert.Null(await store.Rows().GetEventByEventIdAsync(id));
    }

    [Fact]
    public async Task MissingOrWrongSignatureAnswers498StoresNothingAndIsLoggedAtMostOnceAMinute()
    {
        var logger = store.Service<ILogger>();
        async Task<int> WarningsAsync() => (await logger.GetAllLogsAsync(message: "signature", logLevel: LogLevel.Warning)).Count;
        var before = await WarningsAsync();
        var id = GoCardlessSide.NewId("EV");
        var body = GoCardlessSide.Events((id, "payments", "confirmed", GoCardlessSide.NewId("PM")));

        Assert.Equal((HttpStatusCode)498, await GoCardlessSide.PostWebhookAsync(body, null));
        Assert.Equal((HttpStatusCode)498, await GoCardlessSide.PostWebhookAsync(body, "not_the_secret"));

        Assert.Null(await store.Rows().GetEventByEventIdAsync(id));
        var after = await WarningsAsync();
        Assert.True(after >= 1 && after - before <= 1, $"{before} -> {after}");
    }

    [Fact]
    public async Task RepeatedEventIdIsStoredOnceAndNotProcessedAgain()
    {
        var id = GoCardlessSide.NewId("EV");
        var body = GoCardlessSide.Events((id, "payments", "confirmed", GoCardlessSide.NewId("PM")));
        Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(body));
        var first = await store.Rows().GetEventByEventIdAsync(id);
        Assert.NotNull(first.ProcessedOnUtc);

        Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(body));

        var stored = store.Service<IRepository<GoCardlessEvent>>().Table.Where(e => e.EventId == id).ToList();
        Assert.Equal(first.ProcessedOnUtc, Assert.Single(stored).ProcessedOnUtc);
    }

    [Fact]
    public async Task EventSignedWithTheOtherEnvironmentsSecretIsIgnored() =>
        await store.WithSettingsAsync(s => s.LiveWebhookSecret = "live_webhook_secret", async () =>
        {
            var (orderGuid, attempt) = await store.PayAsync();
            Assert.True(await PaymentStatusIsAsync(orderGuid, PaymentStatus.Paid));
            var id = GoCardlessSide.NewId("EV");

            Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(GoCardlessSide.Events((id, "payments", "failed", attempt.PaymentId)), "live_webhook_secret"));

            var row = await store.Rows().GetEventByEventIdAsync(id);
            Assert.False(row.IsTest);
            Assert.Equal(GoCardlessEventResult.Ignored, row.Result);
            Assert.Contains("environment", row.Message);
        });
}
