using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Models;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Nop.Core.Caching;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Orders;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Net.Sockets;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Controllers;

public class GoCardlessPaymentSettingsController : BaseAdminController
{
    private const string ResourcePrefix = "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.";
    private static readonly char[] CurrencySeparators = { ',', ';', ' ', '\r', '\n', '\t' };
    private readonly IGoCardlessPaymentManager _goCardlessPaymentManager;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreContext _storeContext;
    private readonly ILogger _logger;
    private readonly PaymentSettings _paymentSettings;
    private bool _showDebugInfo;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ZENDATRALogger _zendatraLogger;
    public GoCardlessPaymentSettingsController(IGoCardlessPaymentManager goCardlessPaymentManager, IOrderService orderService, ISettingService settingService, IStaticCacheManager staticCacheManager, IStoreService storeService, ILanguageService languageService, ILocalizationService localizationService, INotificationService notificationService, IStoreContext storeContext, ILogger logger, PaymentSettings paymentSettings, GoCardlessPaymentSettings goCardlessPaymentSettings, TestDataPlugin vsn, ZENDATRALogger zendatraLogger)
    {
        _goCardlessPaymentManager = goCardlessPaymentManager;
        _orderService = orderService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _logger = logger;
        _paymentSettings = paymentSettings;
        _testDataPlugin = vsn;
        _showDebugInfo = goCardlessPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo) await _zendatraLogger.LogMessageAsync(message);
    }
    private async Task<string> GetResourceAsync(string key) => await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Payments.GoCardlessPayment." + key);
    private string GetViewPath(string viewName) => PluginLog.Folder + "Plugins/MelveVo.Plugin.Payments.GoCardlessPayment/Views/" + viewName + ".cshtml";
    private async Task ShowLicenceMessageAsync()
    {
        string licenceAsync = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(licenceAsync)) ShowError(licenceAsync);
    }
    private void ShowError(string message, bool encode = true) => _notificationService.ErrorNotification(message, encode);
    private void ShowWarning(string message, bool encode = true) => _notificationService.WarningNotification(message, encode);
    private void ShowSuccess(string message, bool encode = true) => _notificationService.SuccessNotification(message, encode);
    private static bool IsPublicHttpsUrl(string url)
    {
        Uri uri;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (uri.IsLoopback || uri.Host.Contains(global::a.buo("", 58409), StringComparison.OrdinalIgnoreCase) || !uri.Host.Contains('.')) return false;
        IPAddress ipAddress;
        if (IPAddress.TryParse(uri.Host.Trim(['[', ']']), out ipAddress) && IsPrivateAddress(ipAddress))
            return false;
        return true;
    }
    private static bool IsPrivateAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        byte[] addressBytes = address.GetAddressBytes();
        return addressBytes[0] == 10 || (addressBytes[0] == 172 && (addressBytes[1] >= 16 && addressBytes[1] <= 31)) || (addressBytes[0] == 192 && addressBytes[1] == 168) || (addressBytes[0] == 169 && addressBytes[1] == 254) || addressBytes[0] == 0;
    }
    private async Task<string> GetStoreUrlAsync(int storeScope)
    {
        if (storeScope > 0)
        {
            Nop.Core.Domain.Stores.Store? store = await _storeService.GetStoreByIdAsync(storeScope);
            if (store != null) return store.Url ?? "";
        }
        Nop.Core.Domain.Stores.Store? store2 = await _storeContext.GetCurrentStoreAsync();
        return store2?.Url ?? "";
    }
    private static IList<string> ParseCurrencyCodes(string value) => (value ?? "").Split(CurrencySeparators, StringSplitOptions.RemoveEmptyEntries).Select(static code => code.Trim().ToUpperInvariant()).Where(static code => code.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    private IActionResult RedirectToConfigure() => RedirectToAction("Configure", "GoCardlessPaymentSettings", new { area = "Admin" });
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> Configure()
    {
        await InstallLocaleResources.UpdateAsync();
        int num = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        GoCardlessPaymentSettings goCardlessPaymentSettings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(num);
        GoCardlessPaymentSettings goCardlessPaymentSettings2 = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        ConfigurationModel model = new ConfigurationModel
        {
            UseSandbox = goCardlessPaymentSettings.UseSandbox,
            TestAccessToken = goCardlessPaymentSettings.TestAccessToken,
            TestWebhookSecret = goCardlessPaymentSettings.TestWebhookSecret,
            LiveAccessToken = goCardlessPaymentSettings.LiveAccessToken,
            LiveWebhookSecret = goCardlessPaymentSettings.LiveWebhookSecret,
            PaymentFlowId = (int)goCardlessPaymentSettings.PaymentFlow,
            InstantCurrencies = goCardlessPaymentSettings.InstantCurrencies,
            EnableFallback = goCardlessPaymentSettings.EnableFallback,
            PaidOnId = (int)goCardlessPaymentSettings.PaidOn,
            Currencies = goCardlessPaymentSettings.Currencies,
            SupportMultiCurrency = goCardlessPaymentSettings.SupportMultiCurrency,
            CancelPaymentWithOrder = goCardlessPaymentSettings.CancelPaymentWithOrder,
            TransactionPrefix = goCardlessPaymentSettings.TransactionPrefix,
            Description = goCardlessPaymentSettings.Description,
            SendCustomerData = goCardlessPaymentSettings.SendCustomerData,
            SkipSuccessScreen = goCardlessPaymentSettings.SkipSuccessScreen,
            RedirectionTip = goCardlessPaymentSettings.RedirectionTip,
            AdditionalFee = goCardlessPaymentSettings.AdditionalFee,
            AdditionalFeePercentage = goCardlessPaymentSettings.AdditionalFeePercentage,
            showDebugInfo = goCardlessPaymentSettings2.showDebugInfo,
            SerialNumber = goCardlessPaymentSettings2.SerialNumber
        };
        model.PaymentFlowValues = await goCardlessPaymentSettings.PaymentFlow.ToSelectListAsync();
        model.PaidOnValues = await goCardlessPaymentSettings.PaidOn.ToSelectListAsync();
        model.ActiveStoreScopeConfiguration = num;
        ConfigurationModel model2 = model;
        await AddLocalesAsync<ConfigurationModel.ConfigurationLocalizedModel>(_languageService, model2.Locales, async delegate (ConfigurationModel.ConfigurationLocalizedModel locale, int languageId)
        {
            locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.RedirectionTip, languageId, 0, false, false);
        });
        if (goCardlessPaymentSettings.UseSandbox)
        {
            model2.ApiMode = string.Format(await GetResourceAsync("Config.ApiMode.Sandbox"), new Uri(GoCardlessDefaults.SandboxBaseUrl).Host);
        }
        else
        {
            model2.ApiMode = await GetResourceAsync("Config.ApiMode.Live");
        }
        model2.ReferenceExample = string.Format(await GetResourceAsync("Config.ReferenceExample"), GoCardlessTextHelper.GetPrefix(goCardlessPaymentSettings.TransactionPrefix) + "123");
        model2.WebhookUrl = _goCardlessPaymentManager.GetWebhookUrl(await GetStoreUrlAsync(num));
        model2.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        model2.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        model2.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
        if (num > 0)
        {
            model2.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.UseSandbox, num);
            model2.TestAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.TestAccessToken, num);
            model2.TestWebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.TestWebhookSecret, num);
            model2.LiveAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.LiveAccessToken, num);
            model2.LiveWebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.LiveWebhookSecret, num);
            model2.PaymentFlowId_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.PaymentFlow, num);
            model2.InstantCurrencies_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.InstantCurrencies, num);
            model2.EnableFallback_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.EnableFallback, num);
            model2.PaidOnId_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.PaidOn, num);
            model2.Currencies_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.Currencies, num);
            model2.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.SupportMultiCurrency, num);
            model2.CancelPaymentWithOrder_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.CancelPaymentWithOrder, num);
            model2.TransactionPrefix_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.TransactionPrefix, num);
            model2.Description_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.Description, num);
            model2.SendCustomerData_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.SendCustomerData, num);
            model2.SkipSuccessScreen_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.SkipSuccessScreen, num);
            model2.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.RedirectionTip, num);
            model2.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.AdditionalFee, num);
            model2.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.AdditionalFeePercentage, num);
        }
        if (_testDataPlugin.HasErrors())
        {
            foreach (string error in _testDataPlugin.GetErrors())
            {
                ShowError(error);
            }
        }
        await ShowLicenceMessageAsync();
        if (!_goCardlessPaymentManager.IsConfigured(goCardlessPaymentSettings))
        {
            model2.Warnings.Add(await GetResourceAsync("Config.Warnings.CredentialsMissing"));
        }
        if (string.IsNullOrEmpty(_goCardlessPaymentManager.GetWebhookSecret(goCardlessPaymentSettings, goCardlessPaymentSettings.UseSandbox)))
        {
            model2.Warnings.Add(await GetResourceAsync("Config.Warnings.WebhookMissing"));
        }
        if (!IsPublicHttpsUrl(model2.WebhookUrl))
        {
            model2.Warnings.Add(await GetResourceAsync("Config.Warnings.WebhookHttpsRequired"));
        }
        if (!_paymentSettings.AllowRePostingPayments)
        {
            model2.Warnings.Add(await GetResourceAsync("Config.Warnings.AllowRePostingPaymentsDisabled"));
        }
        return View(GetViewPath("Configure"), model2);
    }
    [HttpPost]
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [FormValueRequired(new string[] { "save" })]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!base.ModelState.IsValid)
        {
            return await Configure();
        }
        int num = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        GoCardlessPaymentSettings goCardlessPaymentSettings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(num);
        GoCardlessPaymentSettings goCardlessPaymentSettings2 = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        goCardlessPaymentSettings.UseSandbox = model.UseSandbox;
        goCardlessPaymentSettings.TestAccessToken = (model.TestAccessToken ?? "").Trim();
        goCardlessPaymentSettings.TestWebhookSecret = (model.TestWebhookSecret ?? "").Trim();
        goCardlessPaymentSettings.LiveAccessToken = (model.LiveAccessToken ?? "").Trim();
        goCardlessPaymentSettings.LiveWebhookSecret = (model.LiveWebhookSecret ?? "").Trim();
        if (goCardlessPaymentSettings.TestAccessToken.Length > 0 && !goCardlessPaymentSettings.TestAccessToken.StartsWith("sandbox_", StringComparison.Ordinal))
        {
            ShowWarning(await GetResourceAsync("Config.Errors.SandboxTokenFormat"));
        }
        if (goCardlessPaymentSettings.LiveAccessToken.Length > 0 && !goCardlessPaymentSettings.LiveAccessToken.StartsWith("live_", StringComparison.Ordinal))
        {
            ShowWarning(await GetResourceAsync("Config.Errors.LiveTokenFormat"));
        }
        goCardlessPaymentSettings.PaymentFlow = Enum.IsDefined(typeof(GoCardlessPaymentFlow), model.PaymentFlowId) ? ((GoCardlessPaymentFlow)model.PaymentFlowId) : GoCardlessPaymentFlow.OnClient;
        goCardlessPaymentSettings.EnableFallback = model.EnableFallback;
        goCardlessPaymentSettings.PaidOn = Enum.IsDefined(typeof(GoCardlessPaidOn), (object)model.PaidOnId) ? ((GoCardlessPaidOn)model.PaidOnId) : GoCardlessPaidOn.Instantly;
        var source = ParseCurrencyCodes(model.Currencies);
        var firstOrDefault = source.FirstOrDefault((string code) => !GoCardlessCurrencyHelper.IsSupported(code));
        if (firstOrDefault != null)
        {
            ShowWarning(string.Format(await GetResourceAsync("Config.Errors.UnsupportedCurrency"), firstOrDefault));
        }
        else
        {
            goCardlessPaymentSettings.Currencies = (source.Any() ? string.Join(",", source) : GoCardlessDefaults.DefaultCurrencies);
        }
        var source2 = ParseCurrencyCodes(model.InstantCurrencies);
        if (source2.Any((string code) => !GoCardlessCurrencyHelper.IsInstantSupported(code)))
        {
            ShowWarning(await GetResourceAsync("Config.Errors.UnsupportedInstantCurrency"));
        }
        else
        {
            goCardlessPaymentSettings.InstantCurrencies = string.Join(",", source2);
        }
        goCardlessPaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
        goCardlessPaymentSettings.CancelPaymentWithOrder = model.CancelPaymentWithOrder;
        string text = (model.TransactionPrefix ?? "").Trim();
        if (GoCardlessTextHelper.IsValidPrefix(text))
        {
            goCardlessPaymentSettings.TransactionPrefix = text;
        }
        else
        {
            ShowWarning(await GetResourceAsync("Config.Errors.InvalidTransactionPrefix"));
        }
        goCardlessPaymentSettings.Description = GoCardlessTextHelper.CleanDescriptionTemplate(model.Description);
        goCardlessPaymentSettings.SendCustomerData = model.SendCustomerData;
        goCardlessPaymentSettings.SkipSuccessScreen = model.SkipSuccessScreen;
        goCardlessPaymentSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
        goCardlessPaymentSettings.AdditionalFee = model.AdditionalFee;
        goCardlessPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
        goCardlessPaymentSettings2.showDebugInfo = model.showDebugInfo;
        goCardlessPaymentSettings2.SerialNumber = (string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim());
        await _settingService.SaveSettingAsync(goCardlessPaymentSettings2, (GoCardlessPaymentSettings x) => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(goCardlessPaymentSettings2, (GoCardlessPaymentSettings x) => x.SerialNumber, 0, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.UseSandbox, model.UseSandbox_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.TestAccessToken, model.TestAccessToken_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.TestWebhookSecret, model.TestWebhookSecret_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.LiveAccessToken, model.LiveAccessToken_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.LiveWebhookSecret, model.LiveWebhookSecret_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.PaymentFlow, model.PaymentFlowId_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.InstantCurrencies, model.InstantCurrencies_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.EnableFallback, model.EnableFallback_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.PaidOn, model.PaidOnId_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.Currencies, model.Currencies_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.CancelPaymentWithOrder, model.CancelPaymentWithOrder_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.TransactionPrefix, model.TransactionPrefix_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.Description, model.Description_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.SendCustomerData, model.SendCustomerData_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.SkipSuccessScreen, model.SkipSuccessScreen_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.RedirectionTip, model.RedirectionTip_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.AdditionalFee, model.AdditionalFee_OverrideForStore, num, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, num, false);
        await _settingService.ClearCacheAsync();
        if (!await _settingService.SettingExistsAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.RedirectionTip, 0))
        {
            await _settingService.SaveSettingAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.RedirectionTip, 0, clearCache: true);
        }
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, Array.Empty<object>());
        foreach (ConfigurationModel.ConfigurationLocalizedModel locale in model.Locales)
        {
            await _localizationService.SaveLocalizedSettingAsync(goCardlessPaymentSettings, (GoCardlessPaymentSettings x) => x.RedirectionTip, locale.LanguageId, (locale.RedirectionTip ?? "").Trim());
        }
        await _testDataPlugin.RefreshRegisterAsync();
        if (_showDebugInfo || model.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync($"StoreScope: {num} | UseSandbox {goCardlessPaymentSettings.UseSandbox} | TestKey [{GoCardlessTextHelper.Mask(goCardlessPaymentSettings.TestAccessToken)}] | TestSecret [{(string.IsNullOrEmpty(goCardlessPaymentSettings.TestWebhookSecret) ? "none" : "***")}] | LiveKey [{GoCardlessTextHelper.Mask(goCardlessPaymentSettings.LiveAccessToken)}] | LiveSecret [{(string.IsNullOrEmpty(goCardlessPaymentSettings.LiveWebhookSecret) ? "none" : "***")}] | Flow {goCardlessPaymentSettings.PaymentFlow} | Instant {goCardlessPaymentSettings.InstantCurrencies} | Fallback {goCardlessPaymentSettings.EnableFallback} | PaidOn {goCardlessPaymentSettings.PaidOn} | Currencies {goCardlessPaymentSettings.Currencies} | Multi {goCardlessPaymentSettings.SupportMultiCurrency} | CancelOrder {goCardlessPaymentSettings.CancelPaymentWithOrder} | Prefix {goCardlessPaymentSettings.TransactionPrefix} | CustomerData {goCardlessPaymentSettings.SendCustomerData} | SkipSuccess {goCardlessPaymentSettings.SkipSuccessScreen}");
        }
        string resourceAsync = await _localizationService.GetResourceAsync("Admin.Configuration.Updated");
        ShowSuccess(resourceAsync);
        return await Configure();
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired(new string[] { "test" })]
    public async Task<IActionResult> TestConnection()
    {
        int store = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        GoCardlessPaymentSettings settings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(store);
        try
        {
            foreach (var (type, message) in await _goCardlessPaymentManager.TestConnectionAsync(settings))
            {
                switch (type)
                {
                    case "Success":
                    case "Info":
                        ShowSuccess(message);
                        break;
                    case "Warning":
                        ShowWarning(message);
                        break;
                    default:
                        ShowError(message);
                        break;
                }
            }
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync("GoCardless connection test error | " + exc.Message, exc, null);
            ShowError(string.Format(await GetResourceAsync("Config.Errors.ConnectionTestFailed"), "GoCardless", exc.Message));
        }
        return RedirectToConfigure();
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [HttpPost]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            await InstallLocaleResources.InstallAsync();
            ShowSuccess(await GetResourceAsync("Config.Restore.Success"));
            return RedirectToConfigure();
        }
        catch (Exception ex)
        {
            await _notificationService.ErrorNotificationAsync(ex);
            return RedirectToConfigure();
        }
    }
    [CheckPermission("Orders.OrdersCreateEditDelete")]
    [HttpPost]
    public async Task<IActionResult> RefreshOrder(int id)
    {
        Order order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
        {
            return RedirectToAction("List", "Order", new { area = "Admin" });
        }
        try
        {
            (bool Success, IList<string> Messages) val = await _goCardlessPaymentManager.RefreshOrderAsync(order);
            bool item = val.Success;
            IList<string> item2 = val.Messages;
            string text = string.Join("", item2);
            if (item)
            {
                ShowSuccess((await GetResourceAsync("Config.Refresh.Success") + "" + text).Trim());
            }
            else
            {
                ShowError(string.Format(await GetResourceAsync("Config.Refresh.Failed"), text));
            }
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"GoCardless refresh error for Order #{id} | {exc.Message}", exc, null);
            ShowError(string.Format(await GetResourceAsync("Config.Refresh.Failed"), exc.Message));
        }
        return RedirectToAction("Edit", "Order", new { area = "Admin", id });
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public IActionResult ClearLogFile()
    {
        _zendatraLogger.ClearLogFile();
        return RedirectToConfigure();
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> GetLogFile()
    {
        byte[] value = await _zendatraLogger.ReadAllBytesAsync();
        if (value != null)
        {
            return File(value, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
        }
        return RedirectToConfigure();
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> ExtendTrial()
    {
        if (!await _testDataPlugin.RenewTrialPeriodAsync())
        {
            await LogDebugAsync(_testDataPlugin.GetDebug());
            if (_testDataPlugin.HasErrors())
            {
                foreach (string error in _testDataPlugin.GetErrors())
                {
                    ShowError(error);
                }
            }
        }
        else
        {
            ShowSuccess("License updated");
        }
        return RedirectToConfigure();
    }
}
