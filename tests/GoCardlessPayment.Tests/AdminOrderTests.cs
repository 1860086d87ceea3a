/*
 * Drives the admin order page against the running store and the GoCardless API reached through
 * GoCardlessSide. The tests cover the plug-in's details block, its refresh button, refunds from
 * the host's buttons, cancellation, and refunds made outside the store. Each test places a real
 * order through PlaceAsync or store.PayAsync and acts as the _admin session. It then reads the
 * order back by its GUID and the plug-in's rows through store.Rows(). Changed settings, such as
 * flow, currencies or webhook secret, are passed through store.WithSettingsAsync around the work
 * that needs them.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The admin order page: the GoCardless block, its refresh, refunds through the host's buttons, cancel with the order, refund booking.</summary>
[Collection(StoreCollection.Name)]
public class AdminOrderTests(StoreFixture store) : IDisposable
{
    /// <summary>
    /// One session serves every page read and post of a test instance; Dispose releases it.
    /// </summary>
    private readonly Shopper _admin = new();

    public void Dispose() => _admin.Dispose();

    /// <summary>
    /// Reloads by GUID because the held Order is a snapshot taken before the action under test.
    /// </summary>
    private Task<Order> ReloadAsync(Order order) => store.GetOrderAsync(order.OrderGuid);

    /// <summary>Places an order (25.00 GBP) and, when asked, approves it on the GoCardless page; returns the order and its attempt.</summary>
    private async Task<(Order Order, GoCardlessTransaction Attempt)> PlaceAsync(bool approve = true)
    {
        // wait: true keeps the customer on the pending page until the store moves on, so the
        // order's status is settled before the order is read.
        var (orderGuid, attempt) = await store.PayAsync(approve, wait: true);
        return (await store.GetOrderAsync(orderGuid), attempt);
    }

    private async Task<string> BlockAsync(int orderId)
    {
        await _admin.GetAsync($"/Admin/Order/Edit/{orderId}");
        // Cuts the plug-in's block out of the page. Singleline lets .*? span lines, and the lazy
        // match stops at the first closing details tag. A null return means the page has no block,
        // which the other-method check relies on.
        var block = Regex.Match(_admin.Page, "<details class=\"gocardless-order-block\".*?</details>", RegexOptions.Singleline);
        return block.Success ? block.Value : null;
    }

    /// <summary>The block's refresh button, posted as the browser does it (formaction of the order form).</summary>
    private async Task<Shopper> RefreshAsync(int orderId)
    {
        var block = await BlockAsync(orderId);
        // The refresh button has no form of its own: its target sits in a formaction attribute, so
        // the URL is read from the block and posted directly.
        return await _admin.PostAsync(Shopper.Link(block, "formaction=\"([^\"]+)\""));
    }

    [Fact]
    public async Task BlockShowsTheAttemptWithThePendingNoticeAndNothingForAnotherMethod() =>
        await store.WithSettingsAsync(s => s.PaymentFlow = GoCardlessPaymentFlow.DirectDebit, async () =>
        {
            // An approved Direct Debit is still pending_submission, so the order stays Pending and
            // the block shows the pending notice.
            var (order, attempt) = await PlaceAsync();
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);

            var block = await BlockAsync(order.Id);
            // Each value must appear somewhere in the block: the notice class, reference, amount,
            // remote status, scheme, the environment tag, the charge date and every id of the
            // attempt.
            foreach (var shown in new[] { "gocardless-pending", attempt.Reference, "25.00 GBP", "pending_submission", "BACS Direct Debit", "<em>test</em>",
                attempt.ChargeDate?.ToString("yyyy-MM-dd"), attempt.BillingRequestId, attempt.MandateId, attempt.PaymentId })
                Assert.Contains(shown, block);

            // An order inserted directly with another payment method. Its page must still render,
            // shown by payment-status, but with no GoCardless block.
            var other = new Order
            {
                OrderGuid = Guid.NewGuid(), StoreId = 1, CustomerId = order.CustomerId, PaymentMethodSystemName = "Payments.CheckMoneyOrder",
                CustomerCurrencyCode = "GBP", CurrencyRate = 1, OrderTotal = 10, OrderStatus = OrderStatus.Pending, PaymentStatus = PaymentStatus.Pending
            };
            await store.Service<IOrderService>().InsertOrderAsync(other);
            Assert.Null(await BlockAsync(other.Id));
            Assert.Contains("payment-status", _admin.Page);
        });

    [Fact]
    public async Task RefreshReadsThePaymentFromGoCardlessAndShowsTheResult() =>
        await store.WithSettingsAsync(s => (s.PaymentFlow, s.TestWebhookSecret) = (GoCardlessPaymentFlow.DirectDebit, "not_the_secret"), async () =>
        {
            // The webhook secret is set to a value that does not match, so the simulated events do
            // not reach the order. After half a second it is still Pending, so the Paid status
            // afterwards comes from the refresh alone.
            var (order, attempt) = await PlaceAsync();
            await GoCardlessSide.SimulateAsync("mandate_activated", attempt.MandateId);
            await GoCardlessSide.SimulateAsync("payment_confirmed", attempt.PaymentId);
            await Task.Delay(500);
            Assert.Equal(PaymentStatus.Pending, (await ReloadAsync(order)).PaymentStatus);

            await RefreshAsync(order.Id);
            // The refresh ends back on the order's edit page with a notice naming the reference
            // and the new status.
            Assert.Equal($"/Admin/Order/Edit/{order.Id}", _admin.Url.AbsolutePath);
            Assert.Contains($"GoCardless status refreshed: {attempt.Reference}: Confirmed (confirmed).", _admin.Page);
            Assert.Equal(PaymentStatus.Paid, (await ReloadAsync(order)).PaymentStatus);
        });

    [Theory]
    [InlineData("btnRefundOrder", null, 2500, PaymentStatus.Refunded, "refund_paid", GoCardlessRefundStatus.Paid)]
    [InlineData("btnPartiallyRefundOrder", "10", 1000, PaymentStatus.PartiallyRefunded, "refund_bounced", GoCardlessRefundStatus.Failed)]
    public async Task RefundFromTheOrderPageCreatesTheGoCardlessRefundAndTakesItsLaterStatus(string button, string amount, long amountMinor,
        PaymentStatus paymentStatus, string later, GoCardlessRefundStatus laterStatus)
    {
        // With no settings change the approved order is already Paid, which the refund buttons
        // need.
        var (order, attempt) = await PlaceAsync();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        await _admin.OnOrderPageAsync(order.Id, button, amount);
        order = await ReloadAsync(order);
        // The booked amount is the minor amount over 100: 2500 gives 25.00 and Refunded, and 1000
        // gives 10.00 and PartiallyRefunded.
        Assert.Equal((paymentStatus, amountMinor / 100m), (order.PaymentStatus, order.RefundedAmount));
        var row = Assert.Single(await store.Rows().GetRefundsByOrderIdAsync(order.Id));
        // The row is the store's own refund, already booked. Its idempotency key is built from the
        // attempt's reference and the row id.
        Assert.Equal((amountMinor, true, false, GoCardlessReference.RefundKey(attempt.Reference, row.Id)), (row.AmountMinor, row.Booked, row.IsExternal, row.IdempotencyKey));
        // Reposting the same refund with the row's key must be refused with 409 Conflict naming
        // the row's refund. This shows the store sent exactly that key.
        var (status, repeat) = await GoCardlessSide.SendAsync("/refunds", new { refunds = new { amount = amountMinor, total_amount_confirmation = amountMinor,
            links = new { payment = attempt.PaymentId } } }, row.IdempotencyKey);
        Assert.Equal((HttpStatusCode.Conflict, row.RefundId), (status, (string)repeat["error"]["errors"][0]["links"]["conflicting_resource_id"]));

        // The later event reaches the store by webhook. WaitAsync polls up to 100 times at 100 ms
        // until the row takes the matching status.
        await GoCardlessSide.SimulateAsync(later, row.RefundId);
        await GoCardlessSide.WaitAsync(async () => (await store.Rows().GetRefundByIdAsync(row.Id)).Status == laterStatus);
        Assert.Equal(laterStatus, (await store.Rows().GetRefundByIdAsync(row.Id)).Status);
        // Slicing off "refund_" turns the scenario into the status word shown, e.g. refund_bounced
        // becomes bounced, which must follow the refund id in the block.
        Assert.Matches($"(?s){row.RefundId}.*{later["refund_".Length..]}", await BlockAsync(order.Id));
    }

    [Fact]
    public async Task HalfRefundsOfAnOrderPaidInAnotherCurrencyRefundExactlyThePayment() =>
        await store.WithSettingsAsync(s => s.Currencies = "GBP,EUR", async () =>
        {
            // With EUR allowed, the 25.00 order is charged in EUR and the attempt records 2925
            // minor units.
            var (orderGuid, attempt) = await store.PayAsync(wait: true, currency: "EUR");
            var order = await store.GetOrderAsync(orderGuid);
            Assert.Equal(("EUR", 2925L, PaymentStatus.Paid), (attempt.CurrencyCode, attempt.AmountMinor, order.PaymentStatus));

            // Two halves of 12.50: the first refund takes 1463 and the second 1462, so together
            // they make the 2925 charged. The odd minor unit goes to the first refund, and the
            // order ends Refunded.
            await _admin.OnOrderPageAsync(order.Id, "btnPartiallyRefundOrder", "12.50");
            await _admin.OnOrderPageAsync(order.Id, "btnPartiallyRefundOrder", "12.50");
            Assert.Equal(PaymentStatus.Refunded, (await ReloadAsync(order)).PaymentStatus);
            Assert.Equal([1463L, 1462L], (await store.Rows().GetRefundsByOrderIdAsync(order.Id)).OrderBy(r => r.Id).Select(r => r.AmountMinor));
            // The API's own refunded total on the payment must equal the whole charge, so rounding
            // neither lost nor added a unit.
            Assert.Equal(2925, (long)(await GoCardlessSide.ApiAsync("/payments/" + attempt.PaymentId))["payments"]["amount_refunded"]);
        });

    [Fact]
    public async Task RefusedRefundShowsItsErrorAndNoteAndBooksNothing() =>
        await store.WithSettingsAsync(s => s.TestWebhookSecret = "not_the_secret", async () =>
        {
            var (order, attempt) = await PlaceAsync();
            // A 500 refund made outside the store is not seen by it, because the secret does not
            // match. The total the store confirms on its next refund is therefore wrong, and
            // GoCardless refuses it.
            await GoCardlessSide.ExternalRefundAsync(attempt.PaymentId, 500);

            await _admin.OnOrderPageAsync(order.Id, "btnPartiallyRefundOrder", "10");
            // The host's error notice carries the plug-in's message with the HTTP 422 status.
            Assert.Contains("notification-error", _admin.Page);
            Assert.Contains("Unable to partially refund order. Error: GoCardless refused the refund (HTTP 422)", _admin.Page);
            order = await ReloadAsync(order);
            // Nothing is booked: the order stays Paid with nothing refunded. A Failed row still
            // keeps the API's error code, shown HTML-encoded in the block.
            Assert.Equal((PaymentStatus.Paid, 0m), (order.PaymentStatus, order.RefundedAmount));
            var row = Assert.Single(await store.Rows().GetRefundsByOrderIdAsync(order.Id));
            Assert.Equal(GoCardlessRefundStatus.Failed, row.Status);
            Assert.Contains("total_amount_confirmation_invalid", row.Message);
            Assert.Contains(WebUtility.HtmlEncode(row.Message), await BlockAsync(order.Id));
        });

    [Theory]
    [InlineData(GoCardlessPaymentFlow.InstantBankPay, true, "billing_requests", "cancelled")]
    [InlineData(GoCardlessPaymentFlow.DirectDebit, true, "payments", "cancelled")]
    [InlineData(GoCardlessPaymentFlow.InstantBankPay, false, "billing_requests", "pending")]
    public async Task CancellingTheOrderCancelsItsOpenPaymentOnlyWhenSwitchedOn(GoCardlessPaymentFlow flow, bool on, string resource, string status) =>
        await store.WithSettingsAsync(s => (s.PaymentFlow, s.CancelPaymentWithOrder) = (flow, on), async () =>
        {
            // Direct Debit is approved so that a payment exists to cancel. Instant Bank Pay is
            // left unapproved so its billing request is still open.
            var (order, attempt) = await PlaceAsync(approve: flow == GoCardlessPaymentFlow.DirectDebit);

            await _admin.OnOrderPageAsync(order.Id, "btnCancelOrder");
            Assert.Equal(OrderStatus.Cancelled, (await ReloadAsync(order)).OrderStatus);
            // The resource checked follows the flow: the payment for Direct Debit, the billing
            // request otherwise. With the switch off, the billing request stays pending.
            var id = resource == "payments" ? attempt.PaymentId : attempt.BillingRequestId;
            Assert.Equal(status, (string)(await GoCardlessSide.SendAsync($"/{resource}/{id}")).Body[resource]["status"]);
            // The page shows "cancelled remotely" exactly when the switch is on.
            Assert.Equal(on, _admin.Page.Contains("cancelled remotely"));
        });

    [Theory]
    // refund from the order page first (button, amount; the refund bounces when asked), then a refund made outside the store
    [InlineData(null, null, false, 2500, PaymentStatus.Refunded, 25, null)]
    [InlineData(null, null, false, 1000, PaymentStatus.PartiallyRefunded, 10, null)]
    [InlineData("btnPartiallyRefundOrder", "10", false, 1500, PaymentStatus.Refunded, 25, null)]
    [InlineData("btnRefundOrder", null, true, 500, PaymentStatus.Refunded, 25, "Booked with zero amount")]
    public async Task RefundMadeOutsideTheStoreIsBookedOnceForWhatIsLeft(string button, string amount, bool bounce, long externalMinor,
        PaymentStatus paymentStatus, decimal refunded, string message)
    {
        // In the first row nothing is refunded in the store, then 2500 outside gives Refunded 25,
        // and in the second 1000 outside gives PartiallyRefunded 10. In the third, 10.00 from the
        // page plus 1500 outside makes 25. In the fourth, a full page refund bounces, the order
        // still shows 25 refunded, and the 500 outside is booked with zero amount.
        var (order, attempt) = await PlaceAsync();
        if (button != null)
            await _admin.OnOrderPageAsync(order.Id, button, amount);
        if (bounce)
        {
            // The bounce arrives by webhook; the wait lets the row become Failed before the
            // outside refund is made.
            var own = Assert.Single(await store.Rows().GetRefundsByOrderIdAsync(order.Id));
            await GoCardlessSide.SimulateAsync("refund_bounced", own.RefundId);
            await GoCardlessSide.WaitAsync(async () => (await store.Rows().GetRefundByIdAsync(own.Id)).Status == GoCardlessRefundStatus.Failed);
        }

        // The outside refund is booked once its webhook is handled. The refresh and the
        // refund_paid event then meet it again, and neither may book it twice.
        var refundId = await GoCardlessSide.ExternalRefundAsync(attempt.PaymentId, externalMinor);
        await GoCardlessSide.WaitAsync(async () => (await store.Rows().GetRefundByRefundIdAsync(refundId))?.Booked == true);
        await RefreshAsync(order.Id);
        await GoCardlessSide.SimulateAsync("refund_paid", refundId);
        await GoCardlessSide.WaitAsync(async () => (await store.Rows().GetRefundByRefundIdAsync(refundId)).Status == GoCardlessRefundStatus.Paid);

        var row = await store.Rows().GetRefundByRefundIdAsync(refundId);
        // The row is marked external and booked, and it keeps the full outside amount even when
        // the order had nothing left to take.
        Assert.Equal((true, true, externalMinor, message), (row.IsExternal, row.Booked, row.AmountMinor, row.Message));
        order = await ReloadAsync(order);
        Assert.Equal((paymentStatus, refunded), (order.PaymentStatus, order.RefundedAmount));
        // Exactly one external row remains after the webhook, the refresh and the paid event.
        Assert.Single((await store.Rows().GetRefundsByOrderIdAsync(order.Id)).Where(r => r.IsExternal));
    }
}
