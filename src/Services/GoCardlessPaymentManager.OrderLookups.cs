using System.Globalization;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
///     Implements GoCardless configuration, storefront, and order coordination.
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    /// <summary>
    ///     Formats a date using the culture of the order's customer language.
    /// </summary>
    /// <param name="order">The order whose customer language is used.</param>
    /// <param name="date">The date to format.</param>
    /// <returns>The formatted date.</returns>
    public async Task<string> FormatOrderDateAsync(Order order, DateTime date)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;

        try
        {
            Language language = order.CustomerLanguageId > 0
                ? await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId)
                : null;

            if (!string.IsNullOrWhiteSpace(language?.LanguageCulture))
                culture = new CultureInfo(language.LanguageCulture);
        }
        catch (CultureNotFoundException)
        {
            culture = CultureInfo.InvariantCulture;
        }

        return ReferenceEquals(culture, CultureInfo.InvariantCulture)
            ? date.ToString(GoCardlessDefaults.InvariantDateFormat, culture)
            : date.ToString(GoCardlessDefaults.LocalizedDateFormat, culture);
    }

    /// <summary>
    ///     Resolves the first complete GoCardless API credentials among the supplied stores.
    /// </summary>
    /// <param name="isTest">Whether to prefer sandbox credentials.</param>
    /// <param name="storeIds">The candidate store identifiers.</param>
    /// <returns>The resolved GoCardless API credentials.</returns>
    public async Task<GoCardlessCredentials> GetCredentialsAsync(bool isTest, IList<int> storeIds)
    {
        List<int> candidates = storeIds?.ToList() ?? new List<int>();

        if (!candidates.Any())
        {
            IList<GoCardlessWebhookSecret> webhookSecrets = await GetWebhookSecretsAsync();

            candidates.AddRange(
                webhookSecrets
                    .Where(secret => secret.IsTest == isTest)
                    .SelectMany(secret => secret.StoreIds));
        }

        candidates.Add(0);

        foreach (int storeId in candidates.Distinct())
        {
            GoCardlessPaymentSettings settings = await LoadSettingsAsync(storeId);
            GoCardlessCredentials credentials = GetCredentials(settings, isTest);

            if (credentials.IsComplete)
                return credentials;
        }

        return null;
    }

    /// <summary>
    ///     Resolves the storefront language code for localized GoCardless flow UI.
    /// </summary>
    /// <param name="order">The current order when available.</param>
    /// <returns>The mapped GoCardless language code.</returns>
    public async Task<string> GetLanguageCodeAsync(Order order)
    {
        Language language = null;

        if (order?.CustomerLanguageId > 0)
            language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);

        language ??= await _workContext.GetWorkingLanguageAsync();

        return GoCardlessLanguageHelper.Map(language?.LanguageCulture);
    }

    /// <summary>
    ///     Resolves the GoCardless currency amount for the supplied order.
    /// </summary>
    /// <param name="order">The order being paid.</param>
    /// <param name="currencyCode">The GoCardless currency code.</param>
    /// <returns>The converted amount in minor units, or <see langword="null"/> if it cannot be resolved.</returns>
    public async Task<long?> GetOrderAmountMinorAsync(Order order, string currencyCode)
    {
        Currency primary = await GetPrimaryStoreCurrencyAsync();
        Currency currency = primary;
        decimal amount = order.OrderTotal;

        if (!string.Equals(currencyCode, primary?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(currencyCode, order.CustomerCurrencyCode, StringComparison.OrdinalIgnoreCase) ||
                order.CurrencyRate <= 0)
                return null;

            currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);

            if (currency is null)
                return null;

            amount *= order.CurrencyRate;
        }

        if (currency is null)
            return null;

        if (_shoppingCartSettings.RoundPricesDuringCalculation)
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

        return GoCardlessCurrencyHelper.ToMinor(amount);
    }

    /// <summary>
    ///     Resolves the stored GoCardless transaction related to the supplied order.
    /// </summary>
    /// <param name="order">The placed order.</param>
    /// <returns>The matching transaction, or <see langword="null"/> if none exists yet.</returns>
    public async Task<GoCardlessTransaction> GetOrderTransactionAsync(Order order)
    {
        GoCardlessTransaction transaction = null;
        string authorization = order.AuthorizationTransactionId?.Trim();

        if (!string.IsNullOrWhiteSpace(authorization))
            transaction = await _transactionService.GetTransactionByReferenceAsync(authorization);

        if (transaction?.OrderId == order.Id || string.IsNullOrWhiteSpace(order.CaptureTransactionId))
            return transaction?.OrderId == order.Id ? transaction : null;

        transaction = await _transactionService.GetTransactionByPaymentIdAsync(order.CaptureTransactionId.Trim());

        return transaction?.OrderId == order.Id ? transaction : null;
    }

    /// <summary>
    ///     Resolves a storefront-friendly payment method label for the supplied GoCardless transaction.
    /// </summary>
    /// <param name="transaction">The stored GoCardless transaction.</param>
    /// <param name="languageId">The storefront language identifier.</param>
    /// <returns>The localized payment method label.</returns>
    public async Task<string> GetPaymentMethodLabelAsync(GoCardlessTransaction transaction, int languageId)
    {
        string scheme = transaction.Scheme;
        bool pisp;

        if (!string.IsNullOrWhiteSpace(scheme))
        {
            pisp = GoCardlessCurrencyHelper.IsInstantScheme(scheme);
        }
        else
        {
            pisp = !transaction.IsDirectDebit;
            scheme = pisp
                ? string.Equals(transaction.CurrencyCode, GoCardlessDefaults.EuroCurrency, StringComparison.OrdinalIgnoreCase)
                    ? GoCardlessDefaults.SepaInstantScheme
                    : GoCardlessDefaults.FasterPaymentsScheme
                : GoCardlessCurrencyHelper.GetDirectDebitScheme(transaction.CurrencyCode);
        }

        string schemeName = GoCardlessCurrencyHelper.GetSchemeName(scheme);

        if (string.IsNullOrWhiteSpace(schemeName))
            return null;

        string text = await _localizationService.GetResourceAsync(
            GoCardlessDefaults.DisplayNamePaymentPrefix + (pisp ? ".Pisp" : ".DirectDebit"),
            languageId);

        try
        {
            return string.Format(text, schemeName);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>
    ///     Resolves the store's primary currency.
    /// </summary>
    /// <returns>The store's primary currency.</returns>
    private async Task<Currency> GetPrimaryStoreCurrencyAsync()
    {
        return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }
}
