using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Provides management functionality for the GoCardless payment plugin
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Methods

    /// <summary>
    /// Gets a resource async by key
    /// </summary>
    /// <param name="key">The key of the resource</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<string> GetResourceAsync(string key)
    {
        return await _localizationService.GetResourceAsync($"{ResourcePrefix}{key}");
    }

    /// <summary>
    /// Gets a admin resource async by key
    /// </summary>
    /// <param name="key">The key of the resource</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<string> GetAdminResourceAsync(string key)
    {
        return await _localizationService.GetResourceAsync($"{AdminResourcePrefix}{key}");
    }

    /// <summary>
    /// Converts the target amount to the GoCardless minor units
    /// </summary>
    /// <param name="transaction">A GoCardless transaction</param>
    /// <param name="order">A nopCommerce order</param>
    /// <param name="amount">An amount</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<long> ConvertTargetToMinorUnit(GoCardlessTransaction transaction, Order order, decimal amount)
    {
        var currency = await GetPrimaryStoreCurrencyAsync();
        if (!string.Equals(transaction.CurrencyCode, currency?.CurrencyCode, StringComparison.OrdinalIgnoreCase) &&
            order.CurrencyRate > decimal.Zero)
            amount *= order.CurrencyRate;

        return GoCardlessCurrencyHelper.ToMinor(amount);
    }

    /// <summary>
    /// Converts the minor unit amount to a target one.
    /// </summary>
    /// <param name="transaction">A GoCardless transaction</param>
    /// <param name="order">A nopCommerce order</param>
    /// <param name="amountMinor">An amount</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<decimal> ConvertTargetFromMinorUnit(GoCardlessTransaction transaction, Order order,
        long amountMinor)
    {
        var amount = GoCardlessCurrencyHelper.FromMinor(amountMinor);
        var currency = await GetPrimaryStoreCurrencyAsync();
        if (!string.Equals(transaction.CurrencyCode, currency?.CurrencyCode, StringComparison.OrdinalIgnoreCase) &&
            order.CurrencyRate > decimal.Zero)
            amount /= order.CurrencyRate;

        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }

    #endregion
}
