using Nop.Core.Domain.Payments;
using Xunit;

namespace GoCardlessPayment.Tests;

[Collection(StoreCollection.Name)]
public class CheckoutTests(StoreFixture store)
{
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
}
