/*
 * Runs the plug-in's scheduled reconciliation task through the host and checks its effect on the
 * plug-in's own tables. Each test prepares rows, moves their due times into the past and calls
 * RunTaskAsync, then reads the rows back. When the task itself, not a webhook, must do the work,
 * the API host's webhook URL is blanked during the simulation so that no webhook reaches the
 * store. Expected times are compared within 30 seconds either way, because the task stamps them
 * with its own clock.
 */
using System.Net;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Logging;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The reconciliation task as the host runs it: late and deferred events, due attempts and refunds, rate limiting, retention.</summary>
[Collection(StoreCollection.Name)]
public class ReconciliationTests(StoreFixture store)
{
    /// <summary>
    /// A null time becomes DateTime.MinValue so it fails the range check instead of throwing; for
    /// an expected 12:00:00, any time from 11:59:30 to 12:00:30 passes.
    /// </summary>
    private static void AssertAbout(DateTime expected, DateTime? actual) =>
        Assert.InRange(actual ?? DateTime.MinValue, expected.AddSeconds(-30), expected.AddSeconds(30));

    /// <summary>
    /// Fresh event and payment ids keep these rows apart from the other tests' rows; the assertion
    /// fails if the insert is refused.
    /// </summary>
    private async Task<GoCardlessEvent> InsertEventAsync(DateTime createdOnUtc, GoCardlessEventResult result, bool isTest = true)
    {
        var row = new GoCardlessEvent
        {
            EventId = GoCardlessSide.NewId("EV"), ResourceType = "payments", Action = "confirmed", ResourceId = GoCardlessSide.NewId("PM"),
            IsTest = isTest, Result = result, CreatedOnUtc = createdOnUtc
        };
        Assert.True(await store.Rows().TryInsertEventAsync(row));
        return row;
    }

    [Fact]
    public async Task HostRunsTheTaskByItsTypeNameAndItRechecksAPendingPaymentThatIsDue() =>
        await store.WithSettingsAsync(s => s.PaymentFlow = GoCardlessPaymentFlow.DirectDebit, async () =>
        {
            // With the DirectDebit flow, the attempt stays PaymentPending after the shopper
            // approves.
            var (orderGuid, attempt) = await store.PayAsync();
            Assert.Equal(GoCardlessTransactionStatus.PaymentPending, attempt.Status);
            Assert.True(await store.EventsHandledAsync(attempt));
            // With no webhook URL, the simulated activation and confirmation never reach the
            // store, so the order stays pending until the task checks the payment.
            await store.WithApiSettingAsync("GoCardless:WebhookUrl", "", async () =>
            {
                await GoCardlessSide.SimulateAsync("mandate_activated", attempt.MandateId);
                await GoCardlessSide.SimulateAsync("payment_confirmed", attempt.PaymentId);
            });
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);

            attempt = await store.Rows().GetTransactionByIdAsync(attempt.Id);
            // Moving the next check one minute into the past makes the attempt due on this run.
            attempt.NextCheckOnUtc = DateTime.UtcNow.AddMinutes(-1);
            await store.Rows().UpdateTransactionAsync(attempt);
            await store.RunTaskAsync();

            Assert.Equal(PaymentStatus.Paid, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
        });

    [Fact]
    public async Task LateAndDeferredEventsAreRetriedWithBackOffUntilTheAttemptLimit() =>
        // GoCardless refuses this live token, so a live event for a payment the store does not know yet is deferred
        await store.WithSettingsAsync(s => (s.LiveAccessToken, s.LiveWebhookSecret) = ("live_refused_token", "live_webhook_secret"), async () =>
        {
            var rows = store.Rows();
            var id = GoCardlessSide.NewId("EV");
            Assert.Equal(HttpStatusCode.OK, await GoCardlessSide.PostWebhookAsync(
                GoCardlessSide.Events((id, "payments", "confirmed", GoCardlessSide.NewId("PM"))), "live_webhook_secret"));
            // The first delivery was deferred: attempt count 1, with the next try one first
            // back-off step from now.
            var deferred = await rows.GetEventByEventIdAsync(id);
            Assert.Equal((GoCardlessEventResult.Deferred, 1), (deferred.Result, deferred.AttemptCount));
            AssertAbout(DateTime.UtcNow.AddMinutes(GoCardlessDefaults.EventRetryMinutes[0]), deferred.NextAttemptOnUtc);

            // A run straight away leaves the count at 1, because the event is not due yet.
            await store.RunTaskAsync();
            Assert.Equal(1, (await rows.GetEventByEventIdAsync(id)).AttemptCount);

            // Two rounds. At 4 attempts the event stays deferred, with the last back-off step as
            // its delay. At one attempt below the maximum, it becomes Failed with no next time.
            // Each round adds exactly one attempt.
            foreach (var (attempts, result) in new[] { (4, GoCardlessEventResult.Deferred), (GoCardlessDefaults.EventMaxAttempts - 1, GoCardlessEventResult.Failed) })
            {
                deferred = await rows.GetEventByEventIdAsync(id);
                (deferred.AttemptCount, deferred.NextAttemptOnUtc) = (attempts, DateTime.UtcNow.AddMinutes(-1));
                await rows.UpdateEventAsync(deferred);
                await store.RunTaskAsync();

                deferred = await rows.GetEventByEventIdAsync(id);
                Assert.Equal((result, attempts + 1), (deferred.Result, deferred.AttemptCount));
                if (result == GoCardlessEventResult.Deferred)
                    AssertAbout(DateTime.UtcNow.AddMinutes(GoCardlessDefaults.EventRetryMinutes[^1]), deferred.NextAttemptOnUtc);
                else
                    Assert.Null(deferred.NextAttemptOnUtc);
            }

            // an event stored but never processed is taken up once it is older than the received delay
            var late = await InsertEventAsync(DateTime.UtcNow.AddSeconds(-GoCardlessDefaults.ReceivedEventDelaySeconds - 5), GoCardlessEventResult.Received, false);
            // An event received just now is still within the delay and is left as Received. The
            // late event is live, meets the refused live token and is deferred.
            var fresh = await InsertEventAsync(DateTime.UtcNow, GoCardlessEventResult.Received, false);
            await store.RunTaskAsync();
            Assert.Equal(GoCardlessEventResult.Deferred, (await rows.GetEventByEventIdAsync(late.EventId)).Result);
            Assert.Equal(GoCardlessEventResult.Received, (await rows.GetEventByEventIdAsync(fresh.EventId)).Result);
        });

    [Fact]
    public async Task RefundWhoseWebhookNeverCameIsRecheckedWhenDue()
    {
        var (orderGuid, attempt) = await store.PayAsync();
        var orderId = (await store.GetOrderAsync(orderGuid)).Id;
        GoCardlessRefund refund = null;
        Assert.True(await store.EventsHandledAsync(attempt));
        await store.WithApiSettingAsync("GoCardless:WebhookUrl", "", async () =>
        {
            using var admin = new Shopper();
            // A partial refund of 5 with webhooks off, so the simulated refund_paid never reaches
            // the store and the refund stays Accepted.
            await admin.OnOrderPageAsync(orderId, "btnPartiallyRefundOrder", "5");
            refund = Assert.Single(await store.Rows().GetRefundsByOrderIdAsync(orderId));
            await GoCardlessSide.SimulateAsync("refund_paid", refund.RefundId);
        });
        refund = await store.Rows().GetRefundByIdAsync(refund.Id);
        Assert.Equal(GoCardlessRefundStatus.Accepted, refund.Status);

        // Putting the last update one hour beyond the accepted-check window makes the refund due
        // for a recheck.
        refund.UpdatedOnUtc = DateTime.UtcNow.AddHours(-GoCardlessDefaults.RefundAcceptedCheckHours - 1);
        await store.Service<IRepository<GoCardlessRefund>>().UpdateAsync(refund);
        await store.RunTaskAsync();

        Assert.Equal(GoCardlessRefundStatus.Paid, (await store.Rows().GetRefundByIdAsync(refund.Id)).Status);
    }

    [Fact]
    public async Task RateLimitingStopsTheRun()
    {
        var started = DateTime.UtcNow;
        // Without approval, both attempts stay open for the task to check.
        var first = (await store.PayAsync(approve: false)).Attempt;
        var second = (await store.PayAsync(approve: false)).Attempt;
        // A rate limit of 0 on the API host makes the first check hit the limit. The second
        // attempt was due one minute after the first, so it comes later in the run and must have
        // no check counted.
        await store.WithApiSettingAsync("GoCardless:RateLimit", "0", async () =>
        {
            foreach (var (attempt, minutesAgo) in new[] { (first, 2), (second, 1) })
            {
                attempt.NextCheckOnUtc = DateTime.UtcNow.AddMinutes(-minutesAgo);
                await store.Rows().UpdateTransactionAsync(attempt);
            }
            await store.RunTaskAsync();
        });

        Assert.Equal(0, (await store.Rows().GetTransactionByIdAsync(second.Id)).CheckCount);
        Assert.NotEmpty(await store.Service<ILogger>().GetAllLogsAsync(started, message: "rate limiting", logLevel: LogLevel.Warning));
    }

    [Fact]
    public async Task EventsPastTheRetentionAreDeleted()
    {
        // One event a day past the retention period and one a day inside it, so the boundary is
        // tested from both sides.
        var old = await InsertEventAsync(DateTime.UtcNow.AddDays(-GoCardlessDefaults.EventRetentionDays - 1), GoCardlessEventResult.Processed);
        var kept = await InsertEventAsync(DateTime.UtcNow.AddDays(-GoCardlessDefaults.EventRetentionDays + 1), GoCardlessEventResult.Processed);

        await store.RunTaskAsync();

        Assert.Null(await store.Rows().GetEventByEventIdAsync(old.EventId));
        Assert.NotNull(await store.Rows().GetEventByEventIdAsync(kept.EventId));
    }
}
