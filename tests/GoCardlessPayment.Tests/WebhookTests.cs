/*
 * Tests the store's webhook endpoint in two ways. Some tests pay with PayAsync and simulate events
 * on the GoCardless API host; others post event bodies directly, with or without a signature. They
 * then poll the store's rows and orders until the expected outcome appears, because delivery and
 * handling are not complete when the simulation call returns. Changes to settings go through
 * WithSettingsAsync so the shared store is left as it was found.
 */
using System.Net;
using System.Reflection;
using MelveVo.Plugin.Payments.GoCardlessPayment.Controllers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The webhook: signed requests store each event once and move orders, attempts and refunds on; the refusals.</summary>
[Collection(StoreCollection.Name)]
public class WebhookTests(StoreFixture store)
{
    /// <summary>
    /// Gets the id of the first event the API host recorded for this payment and action, then waits
    /// until the store holds a row with that id in one of the accepted results; returns false if
    /// waiting gives up.
    /// </summary>
    private async Task<bool> EventHandledAsync(string paymentId, string action, params GoCardlessEventResult[] results)
    {
        var sent = (await GoCardlessSide.ApiAsync($"/events?payment={paymentId}&action={action}"))["events"][0];
        return await GoCardlessSide.WaitAsync(async () =>
            (await store.Rows().GetEventByEventIdAsync((string)sent["id"])) is { } row && results.Contains(row.Result));
    }

    private Task<bool> PaymentStatusIsAsync(Guid orderGuid, PaymentStatus status) =>
        GoCardlessSide.WaitAsync(async () => (await store.GetOrderAsync(orderGuid)).PaymentStatus == status);

    [Fact]
    public async Task PaidOutWebhookPaysTheOrderWhenPaidOnSaysPaidOut() =>
        await store.WithSettingsAsync(s => s.PaidOn = GoCardlessPaidOn.PaidOut, async () =>
        {
            var (orderGuid, attempt) = await store.PayAsync();
            // When PaidOn is PaidOut, a confirmed payment is not enough to mark the order paid.
            Assert.True(await EventHandledAsync(attempt.PaymentId, "confirmed", GoCardlessEventResult.Processed, GoCardlessEventResult.Deferred));
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);

            await GoCardlessSide.SimulateAsync("payment_paid_out", attempt.PaymentId);

            Assert.True(await EventHandledAsync(attempt.PaymentId, "paid_out", GoCardlessEventResult.Processed));
            Assert.Equal(PaymentStatus.Paid, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
        });

    /// <summary>
    /// Each case lists the simulations in order, then note texts separated by '|' that must all
    /// appear, then whether the customer must see the failure note; the charge-back case comes
    /// after a payout, so the customer is not told.
    /// </summary>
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
                // Mandate scenarios are sent to the mandate id; the others go to the payment id.
                await GoCardlessSide.SimulateAsync(scenario, scenario.StartsWith("mandate") ? attempt.MandateId : attempt.PaymentId);
                Assert.True(await store.EventsHandledAsync(attempt), scenario);
            }

            var orderId = (await store.GetOrderAsync(orderGuid)).Id;
            var orders = store.Service<IOrderService>();
            Assert.True(await GoCardlessSide.WaitAsync(async () =>
            {
                var written = await orders.GetOrderNotesByOrderIdAsync(orderId);
                // Every text must appear in some note that also carries the attempt's reference;
                // "is failed|was cancelled" therefore requires both texts.
                return notes.Split('|').All(note => written.Any(n => n.Note.Contains(attempt.Reference) && n.Note.Contains(note)));
            }), notes);
            var failedText = await store.TextAsync("Plugins.Payments.GoCardlessPayment.Notes.PaymentFailed");
            // Passing true returns only the notes shown to the customer.
            Assert.Equal(customerTold, (await orders.GetOrderNotesByOrderIdAsync(orderId, true)).Any(n => n.Note == failedText));
            if (scenarios == "mandate_failed")
                Assert.Equal("failed", (await store.Rows().GetTransactionByIdAsync(attempt.Id)).MandateStatus);
        });

    [Fact]
    public async Task PaymentInProgressAgainAfterItFailedIsRecorded() =>
        await store.WithSettingsAsync(s => s.PaymentFlow = GoCardlessPaymentFlow.DirectDebit, async () =>
        {
            var (orderGuid, attempt) = await store.PayAsync();
            await GoCardlessSide.SimulateAsync("mandate_activated", attempt.MandateId);
            await GoCardlessSide.SimulateAsync("payment_failed", attempt.PaymentId);
            Assert.True(await store.EventsHandledAsync(attempt));

            var orderId = (await store.GetOrderAsync(orderGuid)).Id;
            async Task<int> RecordedAsync() => (await store.Service<IOrderService>().GetOrderNotesByOrderIdAsync(orderId))
                .Count(n => n.Note.EndsWith("The payment has been recorded."));
            var recorded = await RecordedAsync();
            // Calls the manager directly with an in-progress state after the failure: exactly one
            // more "recorded" note must be written, and the attempt must return to PaymentPending.
            await ((GoCardlessPaymentManager)store.Service<IGoCardlessPaymentManager>()).ProcessPaymentAsync(attempt.Id, new GoCardlessPaymentState
            {
                State = GoCardlessState.InProgress, Status = "pending_submission", PaymentId = attempt.PaymentId, CurrencyCode = "GBP", AmountMinor = attempt.AmountMinor
            }, "test");
            Assert.Equal(recorded + 1, await RecordedAsync());
            Assert.Equal(GoCardlessTransactionStatus.PaymentPending, (await store.Rows().GetTransactionByIdAsync(attempt.Id)).Status);
        });

    [Fact]
    public async Task FulfilledBillingRequestWebhookPaysTheOrderOfACustomerWhoNeverCameBack()
    {
        // The shopper never returns from GoCardless, so only the fulfilled billing-request webhook
        // can mark the order paid.
        var (orderGuid, _) = await store.PayAsync(comeBack: false);
        Assert.True(await PaymentStatusIsAsync(orderGuid, PaymentStatus.Paid));
    }

    /// <summary>
    /// In string.Format, "{{" gives a literal brace, so the second case wraps the events in a
    /// "data" object and leaves no readable event list, which gives 400; the third case is
    /// well-formed but for payouts, which gives 204.
    /// </summary>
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
        var id = GoCardlessSide.NewId("EV");
        var body = GoCardlessSide.Events((id, "payments", "confirmed", GoCardlessSide.NewId("PM")));
        var before = await WarningsAsync();
        //the minute is counted from the last refusal logged, whichever test made it: start this test's own minute
        typeof(GoCardlessPaymentController).GetField("_lastIpBlockLogTicks", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0L);

        // Both an unsigned request and one signed with the wrong secret get status 498.
        Assert.Equal((HttpStatusCode)498, await GoCardlessSide.PostWebhookAsync(body, null));
        Assert.Equal((HttpStatusCode)498, await GoCardlessSide.PostWebhookAsync(body, "not_the_secret"));

        Assert.Null(await store.Rows().GetEventByEventIdAsync(id));
        // Two refusals, but only one warning, because the second refusal comes within the same
        // minute.
        Assert.Equal(before + 1, await WarningsAsync());
    }

    [Fact]
    public async Task RepeatedEventIdIsStoredOnceAndNotProcessedAgain()
    {
        var id = GoCardlessSide.NewId("EV");
        var body = GoCardlessSide.Events((id, "payments", "confirmed", GoCardlessSide.NewId("PM")));
        Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(body));
        var first = await store.Rows().GetEventByEventIdAsync(id);
        // The first delivery is processed at once, which stamps ProcessedOnUtc.
        Assert.NotNull(first.ProcessedOnUtc);

        Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(body));

        var stored = store.Service<IRepository<GoCardlessEvent>>().Table.Where(e => e.EventId == id).ToList();
        // The repeat is still answered 200, but a single row remains with its original processing
        // time.
        Assert.Equal(first.ProcessedOnUtc, Assert.Single(stored).ProcessedOnUtc);
    }

    [Fact]
    public async Task EventSignedWithTheOtherEnvironmentsSecretIsIgnored() =>
        await store.WithSettingsAsync(s => s.LiveWebhookSecret = "live_webhook_secret", async () =>
        {
            var (orderGuid, attempt) = await store.PayAsync();
            Assert.True(await PaymentStatusIsAsync(orderGuid, PaymentStatus.Paid));
            var id = GoCardlessSide.NewId("EV");

            // A "failed" event for a payment that is already paid, signed with the live secret
            // while the payment was made with the test credentials.
            Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(GoCardlessSide.Events((id, "payments", "failed", attempt.PaymentId)), "live_webhook_secret"));

            var row = await store.Rows().GetEventByEventIdAsync(id);
            Assert.False(row.IsTest);
            Assert.Equal(GoCardlessEventResult.Ignored, row.Result);
            // The row records that it was ignored, and its message names the environment mismatch.
            Assert.Contains("environment", row.Message);
        });
}
