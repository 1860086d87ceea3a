using System.Globalization;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Configuration;
using Nop.Services.Catalog;
using Nop.Services.Stores;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Represents the GoCardless plugin service
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Fields

    //resources are stored with a plugin-specific key prefix to avoid collisions
    private const string ResourcePrefix = "MelveVo.Plugin.Payments.GoCardlessPayment.";
    private const string AdminResourcePrefix = "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.";

    private readonly IGoCardlessApiClient _apiClient;
    private readonly IGoCardlessTransactionService _transactionService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ICustomerService _customerService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly GoCardlessPaymentSettings _goCardlessPaymentSettings;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    //the distributed lock expiration time (ms) and polling time (ms)
    private const int LockTimeout = 30000;
    private const int LockRetryTimeout = 2000;

    #endregion

    #region Ctor

    /// <summary>
    /// Fills dependencies for this provider
    /// </summary>
    public GoCardlessPaymentManager(IGoCardlessApiClient apiClient,
        IGoCardlessTransactionService transactionService,
        IAddressService addressService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        ICustomerService customerService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IPriceCalculationService priceCalculationService,
        IOrderProcessingService orderProcessingService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IWorkContext workContext,
        ILocker locker,
        ILogger logger,
        CurrencySettings currencySettings,
        ShoppingCartSettings shoppingCartSettings,
        GoCardlessPaymentSettings goCardlessPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _transactionService = transactionService;
        _addressService = addressService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _customerService = customerService;
        _orderService = orderService;
        _currencyService = currencyService;
        _priceCalculationService = priceCalculationService;
        _orderProcessingService = orderProcessingService;
        _settingService = settingService;
        _localizationService = localizationService;
        _languageService = languageService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _workContext = workContext;
        _locker = locker;
        _logger = logger;
        _currencySettings = currencySettings;
        _shoppingCartSettings = shoppingCartSettings;
        _goCardlessPaymentSettings = goCardlessPaymentSettings;
        _showDebugInfo = goCardlessPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    private static string Cut(string value, int length) => GoCardlessTextHelper.Cut(value, length);

    private static string FormatMinor(long amountMinor, string currencyCode) =>
        GoCardlessCurrencyHelper.Format(amountMinor, currencyCode);

    private static string DescribeEnvironment(GoCardlessTransaction transaction) =>
        transaction.IsTest ? "Sandbox" : "Live";

    private static string DescribeFlow(GoCardlessTransaction transaction)
    {
        var scheme = GoCardlessCurrencyHelper.GetSchemeName(transaction.Scheme);
        if (!transaction.IsDirectDebit)
            return !string.IsNullOrWhiteSpace(scheme) ? $"Instant Bank Pay ({scheme})" : "Instant Bank Pay";

        //direct debit with optional instant bank pay fallback
        var dd = string.IsNullOrWhiteSpace(scheme) ? "Direct Debit" : $"Direct Debit ({scheme})";
        return transaction.IsInstant && transaction.FallbackOccurred ? dd + " + fallback" : dd;
    }

    private static Dictionary<string, string> BuildMetadata(string orderNumber, string orderGuid, string extraKey = null, string extraValue = null)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["order_number"] = orderNumber
        };
        if (!string.IsNullOrWhiteSpace(orderGuid))
            metadata["customer_guid"] = Cut(orderGuid, 500);

        var extraKeyName = extraKey ?? "guid";
        metadata[extraKeyName] = extraKey == null ? "nopCommerce" : Cut(extraValue, 500);
        return metadata;
    }

    /// <summary>
    /// Returns the order number, the custom order number when it is set, otherwise the order id
    /// </summary>
    private static string GetOrderNumber(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order.CustomOrderNumber))
            return order.CustomOrderNumber.Trim();

        return order.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns a value whether the currency is enabled for this store
    /// </summary>
    private static bool IsEnabledCurrency(string currencyCode, GoCardlessPaymentSettings settings)
    {
        var supported = string.IsNullOrWhiteSpace(settings.Currencies) ? GoCardlessDefaults.DefaultCurrencies : settings.Currencies;
        return GoCardlessCurrencyHelper.IsSupported(currencyCode) && GoCardlessCurrencyHelper.IsInList(currencyCode, supported);
    }

    /// <summary>
    /// Returns a value whether the currency is eligible for instant bank payment under the chosen payment flow
    /// </summary>
    private static bool IsInstantEligible(string currencyCode, GoCardlessPaymentSettings settings) =>
        settings.PaymentFlow != GoCardlessPaymentFlow.DirectDebit
        && GoCardlessCurrencyHelper.IsInstantSupported(currencyCode)
        && GoCardlessCurrencyHelper.IsInList(currencyCode, settings.InstantCurrencies);

    /// <summary>
    /// Builds the api request for a billing request
    /// </summary>
    private static GoCardlessApiBillingRequestCreate BuildBillingRequest(GoCardlessCharge charge, bool fallbackEnabled, string description, string orderNumber, string orderGuid)
    {
        var request = new GoCardlessApiBillingRequestCreate
        {
            Metadata = BuildMetadata(orderNumber, orderGuid)
        };

        //instant bank payment sends a payment request, direct debit sends a mandate request for the charge scheme
        if (charge.Instant)
        {
            request.PaymentRequest = new GoCardlessApiPaymentRequestCreate
            {
                Description = description,
                Amount = charge.AmountMinor,
                Currency = charge.CurrencyCode,
                Metadata = BuildMetadata(orderNumber, orderGuid)
            };

            if (fallbackEnabled)
                request.FallbackEnabled = true;
        }
        else
        {
            request.MandateRequest = new GoCardlessApiMandateRequestCreate
            {
                Currency = charge.CurrencyCode,
                Scheme = charge.Scheme,
                Metadata = BuildMetadata(orderNumber, orderGuid)
            };
        }

        return request;
    }

    #endregion

    #region IGoCardlessPaymentManager

    /// <summary>
    /// Loads the settings for the store
    /// </summary>
    public virtual async Task<GoCardlessPaymentSettings> LoadSettingsAsync(int storeId) =>
        await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(storeId);

    /// <summary>
    /// Returns a value indicating whether the credentials required for the selected environment are set
    /// </summary>
    public virtual bool IsConfigured(GoCardlessPaymentSettings settings)
    {
        settings ??= _goCardlessPaymentSettings;
        return GetCredentials(settings, settings.UseSandbox).IsComplete;
    }

    /// <summary>
    /// Returns the GoCardless credentials for the environment
    /// </summary>
    public virtual GoCardlessCredentials GetCredentials(GoCardlessPaymentSettings settings, bool isTest)
    {
        settings ??= _goCardlessPaymentSettings;
        return new GoCardlessCredentials
        {
            AccessToken = (isTest ? settings.TestAccessToken : settings.LiveAccessToken)?.Trim(),
            IsTest = isTest
        };
    }

    /// <summary>
    /// Returns the webhook secret for the environment
    /// </summary>
    public virtual string GetWebhookSecret(GoCardlessPaymentSettings settings, bool isTest)
    {
        settings ??= _goCardlessPaymentSettings;
        return (isTest ? settings.TestWebhookSecret : settings.LiveWebhookSecret)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns the webhook url for the store url
    /// </summary>
    public virtual string GetWebhookUrl(string storeUrl) =>
        $"{(storeUrl ?? string.Empty).Trim().TrimEnd('/')}{GoCardlessDefaults.PublicArea}{GoCardlessDefaults.WebhookUrl}";

    /// <summary>
    /// Returns the webhook secrets for all stores and environments
    /// </summary>
    public virtual async Task<IList<GoCardlessWebhookSecret>> GetWebhookSecretsAsync()
    {
        var storeIds = new List<int> { 0 };
        storeIds.AddRange((await _storeService.GetAllStoresAsync()).Select(s => s.Id));

        var secrets = new List<GoCardlessWebhookSecret>();
        foreach (var storeId in storeIds.Distinct())
        {
            var settings = await LoadSettingsAsync(storeId);

            //each environment has its own secret, group the stores by environment and secret so a shared secret lists all the stores which require it
            foreach (var isTest in new[] { true, false })
            {
                var secret = GetWebhookSecret(settings, isTest);
                if (string.IsNullOrEmpty(secret))
                    continue;

                var entry = secrets.FirstOrDefault(s => s.IsTest == isTest && string.Equals(s.Secret, secret, StringComparison.Ordinal));
                if (entry == null)
                {
                    entry = new GoCardlessWebhookSecret { Secret = secret, IsTest = isTest };
                    secrets.Add(entry);
                }

                if (!entry.StoreIds.Contains(storeId))
                    entry.StoreIds.Add(storeId);
            }
        }

        return secrets;
    }

    /// <summary>
    /// Returns a value indicating whether the provider can be offered for the current visitor
    /// </summary>
    public virtual async Task<bool> IsAvailableAsync(GoCardlessPaymentSettings settings)
    {
        settings ??= _goCardlessPaymentSettings;

        string currencyCode = null;

        //with multiple currencies support enabled, the customer working currency is used when it is supported
        if (settings.SupportMultiCurrency)
        {
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            if (workingCurrency != null && IsEnabledCurrency(workingCurrency.CurrencyCode, settings))
                currencyCode = workingCurrency.CurrencyCode;
        }

        if (currencyCode == null)
        {
            var primaryCurrency = await GetPrimaryStoreCurrencyAsync();
            if (primaryCurrency != null && IsEnabledCurrency(primaryCurrency.CurrencyCode, settings))
            {
                currencyCode = primaryCurrency.CurrencyCode;
            }
            else
            {
                await WarnCurrencyOnceAsync(primaryCurrency?.CurrencyCode);
                return false;
            }
        }

        //the instant bank pay only flow requires a currency eligible for instant bank pay
        if (settings.PaymentFlow == GoCardlessPaymentFlow.InstantBankPayOnly && !IsInstantEligible(currencyCode, settings))
            return false;

        return true;
    }

    /// <summary>
    /// Returns the charge for the order
    /// </summary>
    public virtual async Task<GoCardlessCharge> GetChargeAsync(Order order, GoCardlessPaymentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order);

        settings ??= await LoadSettingsAsync(order.StoreId);

        //pick the currency to charge, the customer currency when it is supported and multiple currencies support is enabled, otherwise the primary store currency
        var amount = order.OrderTotal;
        var primary = await GetPrimaryStoreCurrencyAsync();
        Currency currency = null;
        if (settings.SupportMultiCurrency && IsEnabledCurrency(order.CustomerCurrencyCode, settings))
        {
            if (string.Equals(order.CustomerCurrencyCode, primary?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                currency = primary;
            else
            {
                //the customer currency is charged only when the exchange rate has been snapshotted onto the order, otherwise there is no trustworthy way to convert from the primary store currency
                var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                if (customerCurrency != null && order.CurrencyRate > decimal.Zero)
                {
                    currency = customerCurrency;
                    amount *= order.CurrencyRate;
                }
            }
        }

        //fall back to the primary store currency, but only when it is supported
        if (currency == null && primary != null && IsEnabledCurrency(primary.CurrencyCode, settings))
            currency = primary;

        if (currency == null)
        {
            var msg = await GetResourceAsync("NoSupportedCharge");
            throw new GoCardlessException(0, "invalid_charge", msg);
        }

        var code = GoCardlessCurrencyHelper.Normalize(currency.CurrencyCode);

        //round, the same way the order total is calculated, so the charge matches the order total exactly
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

        //the payment flow decides between instant bank pay and direct debit
        var instant = IsInstantEligible(code, settings);

        if (!instant && settings.PaymentFlow == GoCardlessPaymentFlow.InstantBankPayOnly)
        {
            var msg = await GetResourceAsync("NoSupportedCharge");
            throw new GoCardlessException(0, "invalid_charge", msg);
        }

        var amountMinor = GoCardlessCurrencyHelper.ToMinor(amount);

        var charge = new GoCardlessCharge
        {
            AmountMinor = amountMinor,
            CurrencyCode = code,
            Instant = instant,
            //instant bank payment needs no scheme
            Scheme = instant ? null : GoCardlessCurrencyHelper.GetDirectDebitScheme(code)
        };

        if (_showDebugInfo)
            await LogDebugAsync($"GoCardless - The debit amounts are calculated. OrderId: {order.Id}, Order details: Total '{order.OrderTotal}', Customer currency '{order.CustomerCurrencyCode}'({order.CurrencyRate}), MultiCurrency support '{settings.SupportMultiCurrency}', Payment flow '{settings.PaymentFlow}'. Amount to be paid: {FormatMinor(charge.AmountMinor, code)}. Charge type: " +
                                $"{(instant ? "instant bank payment" : "direct debit " + charge.Scheme)}");

        return charge;
    }

    #endregion
}
