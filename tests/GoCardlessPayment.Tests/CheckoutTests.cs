/*
 * Walks the customer's side of checkout through Shopper sessions against the running store and the
 * GoCardless hosted pages. It covers whether the method is offered, the fee and texts, placing the
 * order, approval or exit on the hosted page, the pending page, the Direct Debit return and
 * retries. Most tests place an order with CheckoutAsync and act on the hosted page with
 * OnGoCardlessPageAsync. They then read the order and its latest attempt back through the fixture.
 */
using System.Net;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The customer's checkout through GoCardless: offered, pay, return, pending page, exit and retry, wrong visits.</summary>
[Collection(StoreCollection.Name)]
public class CheckoutTests(StoreFixture store)
{
    /// <summary>
    /// The method is offered only with a token and the shopper's currency allowed. No token, GBP
    /// while only EUR is allowed, and USD under InstantBankPayOnly all hide it.
    /// </summary>
    [Theory]
    [InlineData(StoreFixture.Token, "GBP", GoCardlessPaymentFlow.InstantBankPayOnly, "GBP", true)]
    [InlineData("", "GBP", GoCardlessPaymentFlow.InstantBankPay, "GBP", false)]
    [InlineData(StoreFixture.Token, "EUR", GoCardlessPaymentFlow.InstantBankPay, "GBP", false)]
    [InlineData(StoreFixture.Token, "EUR", GoCardlessPaymentFlow.InstantBankPay, "EUR", true)]
    [InlineData(StoreFixture.Token, "GBP,USD", GoCardlessPaymentFlow.InstantBankPayOnly, "USD", false)]
    public async Task CheckoutOffersGoCardlessOnlyWhenConfiguredForTheCurrency(string token, string currencies,
        GoCardlessPaymentFlow flow, string currency, bool offered)
    {
        await store.WithSettingsAsync(s => (s.TestAccessToken, s.Currencies, s.PaymentFlow) = (token, currencies, flow), async () =>
        {
            using var shopper = new Shopper();
            // Sets the currency and preselects the method; the radio is rendered checked only when
            // the method is listed.
            await shopper.PostAsync("/Checkout/SetCurrency", new() { ["currencyCode"] = currency, ["paymentMethod"] = GoCardlessDefaults.SystemName });
            Assert.Equal(offered, shopper.Page.Contains($"value=\"{GoCardlessDefaults.SystemName}\" checked"));
        });
    }

    [Theory]
    [InlineData(2, false, "fee: 2.00 GBP")]
    [InlineData(2, true, "fee: 0.50 GBP")]
    public async Task CheckoutShowsDescriptionFeeAndRedirectionTip(decimal fee, bool percentage, string shown)
    {
        // The percentage row expects 0.50 GBP where the fixed row shows 2.00 GBP. The description
        // is a localized resource, so it is read from the store rather than written here.
        await store.WithSettingsAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage, s.RedirectionTip) = (fee, percentage, "Pay by bank with us."), async () =>
        {
            using var shopper = new Shopper();
            await shopper.GetAsync("/checkout");
            var description = await store.TextAsync(GoCardlessDefaults.PaymentMethodDescription);
            Assert.Contains(shown, shopper.Page);
            Assert.Contains(description, shopper.Page);
            Assert.Contains("Pay by bank with us.", shopper.Page);
        });
    }

    [Fact]
    public async Task PlacingTheOrderLeavesItPendingAndSendsTheBrowserToItsFlow()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        var order = await store.GetOrderAsync(orderGuid);
        var attempt = await store.AttemptAsync(orderGuid);

        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        // The browser lands on the attempt's authorisation URL, and the hosted page shows the
        // amount, the default description and the customer's name.
        Assert.Equal(attempt.AuthorisationUrl, shopper.Url.ToString());
        Assert.True(attempt.IsInstant);
        Assert.Contains("25.00 GBP", shopper.Page);
        Assert.Contains($"Online order {order.CustomOrderNumber}", shopper.Page);
        Assert.Contains("Ada Lovelace", shopper.Page);
        using var scope = store.Scope();
        var notes = await scope.ServiceProvider.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        // An order note ties the attempt's reference to its billing request id.
        Assert.Contains(notes, note => note.Note.Contains($"Reference: {attempt.Reference}") && note.Note.Contains(attempt.BillingRequestId));
    }

    [Fact]
    public async Task BillingRequestRefusedByGoCardlessLeavesANoteAndShowsTheErrorPage() =>
        await store.WithSettingsAsync(s => s.TestAccessToken = "token_rejected", async () =>
        {
            // With an access token the API rejects, checkout stops on the plug-in's Redirect page
            // with the Unauthorized text and a link to the order. A note keeps the API's error
            // code. HtmlDecode is needed because the page encodes the text.
            using var shopper = new Shopper();
            var orderGuid = await shopper.CheckoutAsync();
            var order = await store.GetOrderAsync(orderGuid);

            Assert.Equal("/GoCardlessPayment/Redirect/" + orderGuid, shopper.Url.AbsolutePath);
            Assert.Contains(await store.TextAsync(GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.Unauthorized"), WebUtility.HtmlDecode(shopper.Page));
            Assert.Contains($"/orderdetails/{order.Id}", shopper.Page);
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
            var notes = await store.Service<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
            Assert.Contains(notes, note => note.Note.StartsWith("GoCardless: ") && note.Note.Contains("access_token_not_found"));
        });

    [Fact]
    public async Task InstantBankPayApprovedOnTheHostedPagePaysTheOrder()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        // Instant Bank Pay sends the browser to the hosted flow under the API's address. After
        // approval, leaving the pending page reaches checkout completed with the order Paid.
        Assert.StartsWith(StoreFixture.ApiUrl + "/flow/", shopper.Url.ToString());

        await shopper.OnGoCardlessPageAsync("approve");
        await shopper.LeavePendingPageAsync();

        Assert.True(shopper.Url.AbsolutePath.StartsWith("/checkout/completed/"), shopper.Url + "\n" + shopper.Page);
        Assert.Equal(PaymentStatus.Paid, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
    }

    [Fact]
    public async Task PendingPageRefreshesUntilThePaymentIsPaidOut()
    {
        // With PaidOn set to PaidOut, approval alone leaves the order Pending, so the pending page
        // refreshes itself with an attempt counter in its URL.
        await store.WithSettingsAsync(s => s.PaidOn = GoCardlessPaidOn.PaidOut, async () =>
        {
            using var shopper = new Shopper();
            var orderGuid = await shopper.CheckoutAsync();
            await shopper.OnGoCardlessPageAsync("approve");
            var refresh = Shopper.Link(shopper.Page, "http-equiv=\"refresh\" content=\"\\d+;url=([^\"]+)\"");
            Assert.Contains("attempt=1", refresh);
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);

            // after the last attempt the page stops refreshing and links back to the order
            await shopper.GetAsync(refresh.Replace("attempt=1", "attempt=" + GoCardlessDefaults.PendingMaxAttempts));
            // Jumping the counter to PendingMaxAttempts shows the last page, which has no refresh
            // and a link to the order instead.
            Assert.DoesNotContain("http-equiv=\"refresh\"", shopper.Page);
            Assert.Contains("/orderdetails/", shopper.Page);

            // Once the payment is paid out, the first refresh URL moves on to checkout completed
            // and the order is Paid.
            await GoCardlessSide.SimulateAsync("payment_paid_out", (await store.AttemptAsync(orderGuid)).PaymentId);
            await shopper.GetAsync(refresh);
            Assert.StartsWith("/checkout/completed/", shopper.Url.AbsolutePath);
            Assert.Equal(PaymentStatus.Paid, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
        });
    }

    [Fact]
    public async Task DirectDebitReturnCreatesThePaymentAgainstTheMandate()
    {
        // Direct Debit approval returns straight to checkout completed. The payment is created
        // against the mandate for 2500, but the order stays Pending.
        await store.WithSettingsAsync(s => s.PaymentFlow = GoCardlessPaymentFlow.DirectDebit, async () =>
        {
            using var shopper = new Shopper();
            var orderGuid = await shopper.CheckoutAsync();
            await shopper.OnGoCardlessPageAsync("approve");
            Assert.StartsWith("/checkout/completed/", shopper.Url.AbsolutePath);

            var attempt = await store.AttemptAsync(orderGuid);
            Assert.False(attempt.IsInstant);
            Assert.Equal("bacs", attempt.Scheme);
            var payment = (await GoCardlessSide.ApiAsync("/payments/" + attempt.PaymentId))["payments"];
            Assert.Equal(attempt.MandateId, (string)payment["links"]["mandate"]);
            Assert.Equal(2500, (long)payment["amount"]);
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
            // Waiting until every event of the attempt is handled means no webhook can still
            // change the order before its custom values are read.
            Assert.True(await store.EventsHandledAsync(attempt));
            Assert.Contains("Direct Debit (BACS Direct Debit)", (await store.GetOrderAsync(orderGuid)).CustomValuesXml);
        });
    }

    [Fact]
    public async Task ExitShowsARetryThatStartsANewAttemptAndReusesAnOpenLink()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        var first = await store.AttemptAsync(orderGuid);
        // Exit on the hosted page cancels the billing request and shows a retry link to the
        // Redirect action.
        await shopper.OnGoCardlessPageAsync("exit");

        var retry = Shopper.Link(shopper.Page, "class=\"gocardless-retry\" href=\"([^\"]+)\"");
        Assert.EndsWith("/GoCardlessPayment/Redirect/" + orderGuid, retry);
        Assert.Equal("cancelled", (string)(await GoCardlessSide.ApiAsync("/billing_requests/" + first.BillingRequestId))["billing_requests"]["status"]);

        // Following the link makes a second attempt with a new reference. Following it again while
        // that attempt is open reuses its link, so there is no third attempt.
        await shopper.GetAsync(retry);
        var second = await store.AttemptAsync(orderGuid);
        Assert.NotEqual(first.Reference, second.Reference);
        Assert.Equal(second.AuthorisationUrl, shopper.Url.ToString());

        // back in the store without finishing: the open link is offered again, no third attempt
        await shopper.GetAsync(retry);
        Assert.Equal(second.AuthorisationUrl, shopper.Url.ToString());
        Assert.Equal(second.Reference, (await store.AttemptAsync(orderGuid)).Reference);
    }

    [Fact]
    public async Task RetryPaymentOnTheOrderPageIsOfferedAfterAnExitOrALeftAttemptAndNotForAPaidOrder()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        var first = await store.AttemptAsync(orderGuid);
        await shopper.OnGoCardlessPageAsync("exit");
        var details = "/orderdetails/" + (await store.GetOrderAsync(orderGuid)).Id;
        // Posting repost-payment to the details page asks for a new payment.
        var retry = new Dictionary<string, string> { ["repost-payment"] = "repost-payment" };

        await shopper.GetAsync(details);
        Assert.Contains("Retry payment", shopper.Page);
        await shopper.PostAsync(details, retry);
        var second = await store.AttemptAsync(orderGuid);
        Assert.NotEqual(first.Reference, second.Reference);
        Assert.Equal(second.AuthorisationUrl, shopper.Url.ToString());

        // left on the GoCardless page: offered again; paid: neither offered nor taken
        await shopper.GetAsync(details);
        // The attempt left open on the hosted page keeps Retry offered. Once the order is paid the
        // button is gone, and a forced post stays on the details page without a new attempt.
        Assert.Contains("Retry payment", shopper.Page);
        await shopper.GetAsync(second.AuthorisationUrl);
        await shopper.OnGoCardlessPageAsync("approve");
        await shopper.LeavePendingPageAsync();
        await shopper.GetAsync(details);
        Assert.DoesNotContain("Retry payment", shopper.Page);
        await shopper.PostAsync(details, retry);
        Assert.Equal(details, shopper.Url.AbsolutePath);
        Assert.Equal(second.Reference, (await store.AttemptAsync(orderGuid)).Reference);
    }

    [Fact]
    public async Task WrongVisitsAnswerWithThePluginsOwnPages()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        var reference = (await store.AttemptAsync(orderGuid)).Reference;
        await shopper.OnGoCardlessPageAsync("approve");
        var order = await store.GetOrderAsync(orderGuid);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // Both actions take the order GUID in their path.
        string redirect = "/GoCardlessPayment/Redirect/" + orderGuid, back = "/GoCardlessPayment/Return/" + orderGuid;

        await shopper.GetAsync(redirect);
        // A paid order is not awaiting payment, and an unknown reference finds no details.
        Assert.Contains($"Order {order.CustomOrderNumber} is not awaiting payment", shopper.Page);
        await shopper.GetAsync(back + "?reference=NOPE&result=success");
        Assert.Contains("The payment details could not be found.", shopper.Page);

        // A fresh session without login still gets the paid notice from Return, but Redirect sends
        // it to the login page with status 200.
        using var stranger = new Shopper();
        await stranger.GetAsync(back + $"?reference={reference}&result=success");
        Assert.Contains($"Order {order.CustomOrderNumber} has already been paid.", stranger.Page);
        await stranger.GetAsync(redirect);
        Assert.Equal(HttpStatusCode.OK, stranger.Status);
        Assert.StartsWith("/login", stranger.Url.AbsolutePath);
    }
}
