using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The customer's checkout through GoCardless: offered, pay, return, pending page, exit and retry, wrong visits.</summary>
[Collection(StoreCollection.Name)]
public class CheckoutTests(StoreFixture store)
{
    private static readonly HttpClient Api = new() { BaseAddress = new Uri(StoreFixture.ApiUrl), DefaultRequestHeaders =
        { Authorization = new AuthenticationHeaderValue("Bearer", StoreFixture.Token), Accept = { new MediaTypeWithQualityHeaderValue("application/json") } } };

    static CheckoutTests() => Api.DefaultRequestHeaders.Add("GoCardless-Version", "2015-07-06");

    /// <summary>Runs the body with the settings changed, then puts the settings back as they were.</summary>
    private async Task WithSettingsAsync(Action<GoCardlessPaymentSettings> change, Func<Task> body)
    {
        using var scope = store.Scope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var saved = await settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        await store.ConfigureAsync(change);
        try { await body(); }
        finally { await settingService.SaveSettingAsync(saved); }
    }

    private async Task<GoCardlessTransaction> AttemptAsync(Guid orderGuid)
    {
        using var scope = store.Scope();
        var order = await store.GetOrderAsync(orderGuid);
        return (await scope.ServiceProvider.GetRequiredService<IGoCardlessTransactionService>().GetTransactionsByOrderIdAsync(order.Id)).First();
    }

    private static async Task<JsonNode> ApiAsync(string path, string simulator = null)
    {
        var response = simulator == null ? await Api.GetAsync(path)
            : await Api.PostAsync($"/scenario_simulators/{simulator}/actions/run",
                new StringContent($"{{\"data\":{{\"links\":{{\"resource\":\"{path}\"}}}}}}", Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonNode.Parse(text);
    }

    private static string Link(Shopper shopper, string pattern) =>
        WebUtility.HtmlDecode(Regex.Match(shopper.Page, pattern).Groups[1].Value);

    [Theory]
    [InlineData(StoreFixture.Token, "GBP", GoCardlessPaymentFlow.InstantBankPayOnly, "GBP", true)]
    [InlineData("", "GBP", GoCardlessPaymentFlow.InstantBankPay, "GBP", false)]
    [InlineData(StoreFixture.Token, "EUR", GoCardlessPaymentFlow.InstantBankPay, "GBP", false)]
    [InlineData(StoreFixture.Token, "EUR", GoCardlessPaymentFlow.InstantBankPay, "EUR", true)]
    [InlineData(StoreFixture.Token, "GBP,USD", GoCardlessPaymentFlow.InstantBankPayOnly, "USD", false)]
    [InlineData(StoreFixture.Token, "GBP,USD", GoCardlessPaymentFlow.InstantBankPay, "USD", true)]
    public async Task CheckoutOffersGoCardlessOnlyWhenConfiguredForTheCurrency(string token, string currencies,
        GoCardlessPaymentFlow flow, string currency, bool offered)
    {
        await WithSettingsAsync(s => (s.TestAccessToken, s.Currencies, s.PaymentFlow) = (token, currencies, flow), async () =>
        {
            using var shopper = new Shopper();
            await shopper.PostAsync("/Checkout/SetCurrency", new() { ["currencyCode"] = currency, ["paymentMethod"] = GoCardlessDefaults.SystemName });
            Assert.Equal(offered, shopper.Page.Contains($"value=\"{GoCardlessDefaults.SystemName}\" checked"));
        });
    }

    [Theory]
    [InlineData(2, false, "fee: 2.00 GBP")]
    [InlineData(2, true, "fee: 0.50 GBP")]
    public async Task CheckoutShowsDescriptionFeeAndRedirectionTip(decimal fee, bool percentage, string shown)
    {
        await WithSettingsAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage, s.RedirectionTip) = (fee, percentage, "Pay by bank with us."), async () =>
        {
            using var shopper = new Shopper();
            await shopper.GetAsync("/checkout");
            using var scope = store.Scope();
            var description = await scope.ServiceProvider.GetRequiredService<ILocalizationService>().GetResourceAsync(GoCardlessDefaults.PaymentMethodDescription);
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
        var attempt = await AttemptAsync(orderGuid);

        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal(attempt.AuthorisationUrl, shopper.Url.ToString());
        Assert.True(attempt.IsInstant);
        Assert.Contains("25.00 GBP", shopper.Page);
        Assert.Contains($"Online order {order.CustomOrderNumber}", shopper.Page);
        Assert.Contains("Ada Lovelace", shopper.Page);
        using var scope = store.Scope();
        var notes = await scope.ServiceProvider.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        Assert.Contains(notes, note => note.Note.Contains($"Reference: {attempt.Reference}") && note.Note.Contains(attempt.BillingRequestId));
    }

    [Fact]
    public async Task InstantBankPayApprovedOnTheHostedPagePaysTheOrder()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        Assert.StartsWith(StoreFixture.ApiUrl + "/flow/", shopper.Url.ToString());

        await shopper.OnGoCardlessPageAsync("approve");
        for (var i = 0; i < 10 && shopper.Url.AbsolutePath.StartsWith("/GoCardlessPayment/"); i++)
        {
            await Task.Delay(500);
            await shopper.GetAsync(shopper.Url.PathAndQuery);
        }

        Assert.True(shopper.Url.AbsolutePath.StartsWith("/checkout/completed/"), shopper.Url + "\n" + shopper.Page);
        Assert.Equal(PaymentStatus.Paid, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
    }

    [Fact]
    public async Task PendingPageRefreshesUntilThePaymentIsPaidOut()
    {
        await WithSettingsAsync(s => s.PaidOn = GoCardlessPaidOn.PaidOut, async () =>
        {
            using var shopper = new Shopper();
            var orderGuid = await shopper.CheckoutAsync();
            await shopper.OnGoCardlessPageAsync("approve");
            var refresh = Link(shopper, "http-equiv=\"refresh\" content=\"\\d+;url=([^\"]+)\"");
            Assert.Contains("attempt=1", refresh);
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);

            // after the last attempt the page stops refreshing and links back to the order
            await shopper.GetAsync(refresh.Replace("attempt=1", "attempt=" + GoCardlessDefaults.PendingMaxAttempts));
            Assert.DoesNotContain("http-equiv=\"refresh\"", shopper.Page);
            Assert.Contains("/orderdetails/", shopper.Page);

            await ApiAsync((await AttemptAsync(orderGuid)).PaymentId, "payment_paid_out");
            await shopper.GetAsync(refresh);
            Assert.StartsWith("/checkout/completed/", shopper.Url.AbsolutePath);
            Assert.Equal(PaymentStatus.Paid, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
        });
    }

    [Fact]
    public async Task DirectDebitReturnCreatesThePaymentAgainstTheMandate()
    {
        await WithSettingsAsync(s => s.PaymentFlow = GoCardlessPaymentFlow.DirectDebit, async () =>
        {
            using var shopper = new Shopper();
            var orderGuid = await shopper.CheckoutAsync();
            await shopper.OnGoCardlessPageAsync("approve");
            Assert.StartsWith("/checkout/completed/", shopper.Url.AbsolutePath);

            var attempt = await AttemptAsync(orderGuid);
            Assert.False(attempt.IsInstant);
            Assert.Equal("bacs", attempt.Scheme);
            var payment = (await ApiAsync("/payments/" + attempt.PaymentId))["payments"];
            Assert.Equal(attempt.MandateId, (string)payment["links"]["mandate"]);
            Assert.Equal(2500, (long)payment["amount"]);
            Assert.Equal(PaymentStatus.Pending, (await store.GetOrderAsync(orderGuid)).PaymentStatus);
        });
    }

    [Fact]
    public async Task ExitShowsARetryThatStartsANewAttemptAndReusesAnOpenLink()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        var first = await AttemptAsync(orderGuid);
        await shopper.OnGoCardlessPageAsync("exit");

        var retry = Link(shopper, "class=\"gocardless-retry\" href=\"([^\"]+)\"");
        Assert.EndsWith("/GoCardlessPayment/Redirect/" + orderGuid, retry);
        Assert.Equal("cancelled", (string)(await ApiAsync("/billing_requests/" + first.BillingRequestId))["billing_requests"]["status"]);

        await shopper.GetAsync(retry);
        var second = await AttemptAsync(orderGuid);
        Assert.NotEqual(first.Reference, second.Reference);
        Assert.Equal(second.AuthorisationUrl, shopper.Url.ToString());

        // back in the store without finishing: the open link is offered again, no third attempt
        await shopper.GetAsync(retry);
        Assert.Equal(second.AuthorisationUrl, shopper.Url.ToString());
        Assert.Equal(second.Reference, (await AttemptAsync(orderGuid)).Reference);
    }

    [Fact]
    public async Task WrongVisitsAnswerWithThePluginsOwnPages()
    {
        using var shopper = new Shopper();
        var orderGuid = await shopper.CheckoutAsync();
        var reference = (await AttemptAsync(orderGuid)).Reference;
        await shopper.OnGoCardlessPageAsync("approve");
        var order = await store.GetOrderAsync(orderGuid);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        string redirect = "/GoCardlessPayment/Redirect/" + orderGuid, back = "/GoCardlessPayment/Return/" + orderGuid;

        await shopper.GetAsync(redirect);
        Assert.Contains($"Order {order.CustomOrderNumber} is not awaiting payment", shopper.Page);
        await shopper.GetAsync(back + "?result=success");
        Assert.Contains("The payment details could not be found.", shopper.Page);
        await shopper.GetAsync(back + "?reference=NOPE&result=success");
        Assert.Contains("The payment details could not be found.", shopper.Page);

        using var stranger = new Shopper();
        await stranger.GetAsync(back + $"?reference={reference}&result=success");
        Assert.Contains($"Order {order.CustomOrderNumber} has already been paid.", stranger.Page);
        await stranger.GetAsync(redirect);
        Assert.Equal(HttpStatusCode.OK, stranger.Status);
        Assert.StartsWith("/login", stranger.Url.AbsolutePath);
    }
}
