// The example host doing nopCommerce's part: prepares the order models of its public and admin order pages.
using System.Globalization;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using NopHost.Models;

namespace NopHost.Infrastructure;

public class OrderModelFactory(ILocalizationService localizationService, IOrderService orderService,
    IPaymentPluginManager paymentPluginManager, ICurrencyService currencyService, ISettingService settingService)
{
    public static string Format(decimal amount, string currencyCode)
        => amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + currencyCode;

    public async Task<Currency> GetPrimaryCurrencyAsync()
        => await currencyService.GetCurrencyByIdAsync((await settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);

    private static string Amount(decimal amount, string primaryCode, Order order)
        => string.Equals(order.CustomerCurrencyCode, primaryCode, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(order.CustomerCurrencyCode)
            ? Format(amount, primaryCode)
            : $"{Format(amount, primaryCode)} ({Format(amount * order.CurrencyRate, order.CustomerCurrencyCode)})";

    public async Task<OrderDetailsModel> PrepareOrderModelAsync(Order order, bool? displayToCustomer)
    {
        var primaryCode = (await GetPrimaryCurrencyAsync())?.CurrencyCode;
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        return new OrderDetailsModel
        {
            Order = order,
            OrderStatus = await localizationService.GetLocalizedEnumAsync(order.OrderStatus),
            PaymentStatus = await localizationService.GetLocalizedEnumAsync(order.PaymentStatus),
            PaymentMethod = method?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName,
            OrderTotal = Amount(order.OrderTotal, primaryCode, order),
            RefundedAmount = Amount(order.RefundedAmount, primaryCode, order),
            Notes = (await orderService.GetOrderNotesByOrderIdAsync(order.Id, displayToCustomer)).OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id).ToList()
        };
    }
}
