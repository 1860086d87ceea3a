/*
 * Checks, without a browser, the rules an attempt is built from. The manager's GetChargeAsync
 * picks currency, minor amount and instant or Direct Debit scheme from the settings and the order.
 * GoCardlessReference.New shapes the reference and GoCardlessTextHelper.BuildDescription the
 * description. The charge test resolves the manager from a store scope but hands it settings built
 * in memory.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The rules a checkout attempt is built from: the charge (currency, conversion, minor units, instant or Direct Debit), the reference and the description.</summary>
[Collection(StoreCollection.Name)]
public class CheckoutRulesTests(StoreFixture store)
{
    /// <summary>
    /// EUR at rate 1.17 on 25 gives 2925 when multi-currency is on. With it off, with EUR missing
    /// from Currencies, or with a zero rate, the charge falls back to GBP 2500. EUR outside
    /// InstantCurrencies goes Direct Debit as sepa_core, and GBP Direct Debit uses bacs with 10.005
    /// becoming 1000. The null rows expect refusal: GBP when only EUR is allowed, and USD under
    /// InstantBankPayOnly when it is not an instant currency.
    /// </summary>
    [Theory]
    // customer currency, order rate, total, Currencies, InstantCurrencies, flow, multi-currency → charged currency, minor amount, scheme ("" = instant)
    [InlineData("GBP", 1, 25, "GBP", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPay, true, "GBP", 2500, "")]
    [InlineData("EUR", 1.17, 25, "GBP,EUR", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPay, true, "EUR", 2925, "")]
    [InlineData("EUR", 1.17, 25, "GBP,EUR", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPay, false, "GBP", 2500, "")]
    [InlineData("EUR", 1.17, 25, "GBP", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPay, true, "GBP", 2500, "")]
    [InlineData("EUR", 0, 25, "GBP,EUR", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPay, true, "GBP", 2500, "")]
    [InlineData("EUR", 1.17, 25, "GBP,EUR", "GBP", GoCardlessPaymentFlow.InstantBankPay, true, "EUR", 2925, "sepa_core")]
    [InlineData("GBP", 1, 10.005, "GBP", "GBP,EUR", GoCardlessPaymentFlow.DirectDebit, true, "GBP", 1000, "bacs")]
    [InlineData("GBP", 1, 25, "EUR", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPay, true, null, 0, null)]
    [InlineData("USD", 1.27, 25, "GBP,USD", "GBP,EUR", GoCardlessPaymentFlow.InstantBankPayOnly, true, null, 0, null)]
    public async Task ChargeTakesTheSupportedCurrencyConvertedInMinorUnitsAndItsPaymentType(string customerCurrency, double rate,
        double total, string currencies, string instantCurrencies, GoCardlessPaymentFlow flow, bool multiCurrency,
        string currency, long amountMinor, string scheme)
    {
        var settings = new GoCardlessPaymentSettings
        {
            Currencies = currencies, InstantCurrencies = instantCurrencies, PaymentFlow = flow, SupportMultiCurrency = multiCurrency
        };
        var order = new Order { StoreId = 1, CustomerCurrencyCode = customerCurrency, CurrencyRate = (decimal)rate, OrderTotal = (decimal)total };
        using var scope = store.Scope();
        var manager = scope.ServiceProvider.GetRequiredService<IGoCardlessPaymentManager>();

        if (currency == null)
        {
            // A refusal comes as a GoCardlessException of type invalid_charge; Describe supplies
            // the failure message.
            var refused = await Assert.ThrowsAsync<GoCardlessException>(() => manager.GetChargeAsync(order, settings));
            Assert.True(refused.IsType("invalid_charge"), refused.Describe());
            return;
        }

        var charge = await manager.GetChargeAsync(order, settings);
        // An empty scheme in the data stands for instant, meaning Instant is true and Scheme is
        // null.
        Assert.Equal((currency, amountMinor, scheme == "", scheme == "" ? null : scheme),
            (charge.CurrencyCode, charge.AmountMinor, charge.Instant, charge.Scheme));
    }

    /// <summary>
    /// A prefix with unsafe characters is dropped whole, the order number keeps only letters and
    /// digits, and an empty result becomes ORDER. A "G" plus four characters, excluding I, O, 0 and
    /// 1, ends the reference. In the long row both parts are cut from the front: the prefix loses
    /// "A" and the 55-digit number keeps its last 40.
    /// </summary>
    [Theory]
    [InlineData("", "17", "^17G[A-HJ-NP-Z2-9]{4}$")]
    [InlineData("SHOP-", "A/B 17", "^SHOP-AB17G[A-HJ-NP-Z2-9]{4}$")]
    [InlineData("bad prefix!", "17", "^17G[A-HJ-NP-Z2-9]{4}$")]
    [InlineData("", "#/", "^ORDERG[A-HJ-NP-Z2-9]{4}$")]
    [InlineData("ABCDEFGHIJKLMNOPQRST", "1234567890123456789012345678901234567890123456789012345", "^BCDEFGHIJKLMNOPQRST(6789012345){4}G[A-HJ-NP-Z2-9]{4}$")]
    public void ReferenceIsPrefixSafeOrderNumberAndRandomSuffix(string prefix, string orderNumber, string pattern)
    {
        var reference = GoCardlessReference.New(prefix, orderNumber);
        Assert.Matches(pattern, reference);
        // Every reference must also fit ReferenceMaxLength and pass the plug-in's own validity
        // check.
        Assert.True(reference.Length <= GoCardlessDefaults.ReferenceMaxLength && GoCardlessReference.IsValid(reference), reference);
    }

    [Fact]
    public void DescriptionFillsTheOrderAndStoreWithinTheLimit()
    {
        // No template gives "Online order 17". Here {customer} and {description} fill empty and
        // the trailing space goes, and with nothing left "#17" is expected. The long text is cut
        // to DescriptionMaxLength before {order} is reached.
        Assert.Equal("Online order 17", GoCardlessTextHelper.BuildDescription(null, "17", "Demo store"));
        Assert.Equal("Demo store: order 17", GoCardlessTextHelper.BuildDescription("{store}: order {order} {customer}", "17", "Demo store"));
        Assert.Equal("#17", GoCardlessTextHelper.BuildDescription("{customer}{description}", "17", "Demo store"));
        Assert.Equal(new string('x', GoCardlessDefaults.DescriptionMaxLength), GoCardlessTextHelper.BuildDescription(new string('x', 200) + "{order}", "17", ""));
    }
}
