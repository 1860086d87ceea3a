/*
 * Serves the admin configuration page for the GoCardless payment plugin and its side actions:
 * connection test, locale reset, order refresh, log file download and clearing, and trial renewal.
 * The GET Configure action loads the settings for the active store scope, plus the store-0 values
 * for the debug flag and serial number, and fills a ConfigurationModel with values, per-store
 * override flags, select lists and warnings. The POST Configure action checks and normalises the
 * posted values, saves each one per store, clears the setting caches, saves localized redirection
 * tips and then renders the GET action again. The other actions report results through admin
 * notifications and redirect back to Configure, or to the order pages for RefreshOrder.
 */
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
    /// <summary>
    /// Prepended to every key passed to GetResourceAsync, so "Config.ApiMode.Live" is looked up as
    /// "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.Config.ApiMode.Live".
    /// </summary>
    private const string ResourcePrefix = "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.";
    /// <summary>
    /// Delimiters accepted between currency codes, so admins may separate codes with commas,
    /// semicolons, spaces, tabs or new lines.
    /// </summary>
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
    /// <summary>
    /// Read once from the injected settings when the controller is built, and never reassigned in
    /// this controller, so LogDebugAsync follows the value held at construction rather than one
    /// saved later in the same request.
    /// </summary>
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
    /// <summary>
    /// Writes to the plugin log only when debug output was on at construction; otherwise the
    /// message is dropped.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo) await _zendatraLogger.LogMessageAsync(message);
    }
    private async Task<string> GetResourceAsync(string key) => await _localizationService.GetResourceAsync(ResourcePrefix + key);
    /// <summary>
    /// Joins the parts with no separator added, so PluginLog.Folder and Folders.Views must carry
    /// their own path separators.
    /// </summary>
    private string GetViewPath(string viewName) => PluginLog.Folder + Folders.Views + viewName + ".cshtml";
    /// <summary>
    /// Shows the licence message as an error notification only when the test-data plugin returns a
    /// non-empty text; null or empty means nothing is shown.
    /// </summary>
    private async Task ShowLicenceMessageAsync()
    {
        string licenceAsync = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(licenceAsync)) ShowError(licenceAsync);
    }
    /// <summary>
    /// The encode flag is passed straight to the notification service and defaults to true for all
    /// three helpers.
    /// </summary>
    private void ShowError(string message, bool encode = true) => _notificationService.ErrorNotification(message, encode);
    private void ShowWarning(string message, bool encode = true) => _notificationService.WarningNotification(message, encode);
    private void ShowSuccess(string message, bool encode = true) => _notificationService.SuccessNotification(message, encode);
    private static bool IsPublicHttpsUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (uri.IsLoopback || uri.Host.Contains(global::a.buo("", 58409), StringComparison.OrdinalIgnoreCase) || !uri.Host.Contains('.')) return false;
        // Uri.Host keeps the square brackets around an IPv6 literal, so they are trimmed before
        // IPAddress.TryParse. A host name that is not an IP literal skips this check.
        if (IPAddress.TryParse(uri.Host.Trim(['[', ']']), out var ipAddress) && IsPrivateAddress(ipAddress))
            return false;
        return true;
    }
    /// <summary>
    /// IPv6 addresses are tested only for loopback, link-local, site-local and unique-local. IPv4
    /// addresses are checked byte by byte.
    /// </summary>
    private static bool IsPrivateAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        byte[] addressBytes = address.GetAddressBytes();
        return addressBytes[0] == 10 || (addressBytes[0] == 172 && (addressBytes[1] >= 16 && addressBytes[1] <= 31)) || (addressBytes[0] == 192 && addressBytes[1] == 168) || (addressBytes[0] == 169 && addressBytes[1] == 254) || addressBytes[0] == 0;
    }
    /// <summary>
    /// Uses the URL of the selected store when a specific scope is active and that store exists. If
    /// it does not, it falls back to the current store. Either way a null URL comes back as an
    /// empty string.
    /// </summary>
    private async Task<string> GetStoreUrlAsync(int storeScope)
    {
        if (storeScope > 0)
        {
            var store = await _storeService.GetStoreByIdAsync(storeScope);
            if (store != null) return store.Url ?? "";
        }
        var currentStore = await _storeContext.GetCurrentStoreAsync();
        return currentStore?.Url ?? "";
    }
    /// <summary>
    /// Splits on the separators, trims, upper-cases and removes duplicates while keeping first-seen
    /// order. For example "gbp, eur;GBP" gives ["GBP", "EUR"]. A null or blank input gives an empty
    /// list, never null.
    /// </summary>
    private static IList<string> ParseCurrencyCodes(string value) => (value ?? "").Split(CurrencySeparators, StringSplitOptions.RemoveEmptyEntries).Select(static code => code.Trim().ToUpperInvariant()).Where(static code => code.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    private IActionResult RedirectToConfigure() => RedirectToAction("Configure", "GoCardlessPaymentSettings", new { area = "Admin" });
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> Configure()
    {
        // Runs before any resource lookup in this action, so the localized texts used below are in
        // place.
        await InstallLocaleResources.UpdateAsync();
        // In nopCommerce, scope 0 means all stores. A positive value is the store chosen in the
        // admin store switcher.
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        GoCardlessPaymentSettings goCardlessPaymentSettings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(storeScope);
        // Store-0 copy of the settings. The debug flag and serial number are always read from it
        // and written to it, whatever the active scope.
        GoCardlessPaymentSettings globalSettings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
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
            showDebugInfo = globalSettings.showDebugInfo,
            SerialNumber = globalSettings.SerialNumber
        };
        // Both select lists are built from the currently stored enum values, so the stored option
        // is the one preselected.
        model.PaymentFlowValues = await goCardlessPaymentSettings.PaymentFlow.ToSelectListAsync();
        model.PaidOnValues = await goCardlessPaymentSettings.PaidOn.ToSelectListAsync();
        model.ActiveStoreScopeConfiguration = storeScope;
        // Adds one locale entry per language. GetLocalizedSettingAsync is called with default
        // fallback off, so a language with no saved tip shows as empty rather than taking the main
        // tip.
        await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
        {
            locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(goCardlessPaymentSettings, x => x.RedirectionTip, languageId, 0, false, false);
        });
        if (goCardlessPaymentSettings.UseSandbox)
        {
            // The sandbox label resource is a format string that receives only the host part of
            // the sandbox base URL.
            model.ApiMode = string.Format(await GetResourceAsync("Config.ApiMode.Sandbox"), new Uri(GoCardlessDefaults.SandboxBaseUrl).Host);
        }
        else
        {
            model.ApiMode = await GetResourceAsync("Config.ApiMode.Live");
        }
        // Shows admins how a payment reference will look: the prefix returned by
        // GoCardlessTextHelper.GetPrefix for the stored prefix, followed by the sample number 123.
        model.ReferenceExample = string.Format(await GetResourceAsync("Config.ReferenceExample"), GoCardlessTextHelper.GetPrefix(goCardlessPaymentSettings.TransactionPrefix) + "123");
        // The webhook URL is built from the scoped store's URL, so it differs per store when
        // stores have different URLs.
        model.WebhookUrl = _goCardlessPaymentManager.GetWebhookUrl(await GetStoreUrlAsync(storeScope));
        model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
        // Override checkboxes matter only when one store is selected. At scope 0 every flag stays
        // false.
        if (storeScope > 0)
        {
            model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.UseSandbox, storeScope);
            model.TestAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.TestAccessToken, storeScope);
            model.TestWebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.TestWebhookSecret, storeScope);
            model.LiveAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.LiveAccessToken, storeScope);
            model.LiveWebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.LiveWebhookSecret, storeScope);
            model.PaymentFlowId_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.PaymentFlow, storeScope);
            model.InstantCurrencies_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.InstantCurrencies, storeScope);
            model.EnableFallback_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.EnableFallback, storeScope);
            model.PaidOnId_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.PaidOn, storeScope);
            model.Currencies_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.Currencies, storeScope);
            model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.SupportMultiCurrency, storeScope);
            model.CancelPaymentWithOrder_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.CancelPaymentWithOrder, storeScope);
            model.TransactionPrefix_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.TransactionPrefix, storeScope);
            model.Description_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.Description, storeScope);
            model.SendCustomerData_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.SendCustomerData, storeScope);
            model.SkipSuccessScreen_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.SkipSuccessScreen, storeScope);
            model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.RedirectionTip, storeScope);
            model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.AdditionalFee, storeScope);
            model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.AdditionalFeePercentage, storeScope);
        }
        // Errors held by the test-data plugin are shown one notification each, before the licence
        // message.
        if (_testDataPlugin.HasErrors())
        {
            foreach (string error in _testDataPlugin.GetErrors())
            {
                ShowError(error);
            }
        }
        await ShowLicenceMessageAsync();
        // The warnings below are independent and can all appear at once. They go into the model
        // for the view to show, unlike the notifications above.
        if (!_goCardlessPaymentManager.IsConfigured(goCardlessPaymentSettings))
        {
            model.Warnings.Add(await GetResourceAsync("Config.Warnings.CredentialsMissing"));
        }
        // Checks the webhook secret for the active mode only, sandbox or live, so a missing secret
        // for the other mode does not raise this warning.
        if (string.IsNullOrEmpty(_goCardlessPaymentManager.GetWebhookSecret(goCardlessPaymentSettings, goCardlessPaymentSettings.UseSandbox)))
        {
            model.Warnings.Add(await GetResourceAsync("Config.Warnings.WebhookMissing"));
        }
        // Uses the same URL shown on the page, so the warning matches what the admin would paste
        // into GoCardless.
        if (!IsPublicHttpsUrl(model.WebhookUrl))
        {
            model.Warnings.Add(await GetResourceAsync("Config.Warnings.WebhookHttpsRequired"));
        }
        if (!_paymentSettings.AllowRePostingPayments)
        {
            model.Warnings.Add(await GetResourceAsync("Config.Warnings.AllowRePostingPaymentsDisabled"));
        }
        return View(GetViewPath("Configure"), model);
    }
    [HttpPost]
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [FormValueRequired("save")]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // When model binding fails, the page is rebuilt from the stored settings through the GET
        // action, not from the posted values.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The settings are loaded again here instead of taken from the model, so fields that fail
        // checks below keep their stored value when saved.
        GoCardlessPaymentSettings goCardlessPaymentSettings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(storeScope);
        GoCardlessPaymentSettings globalSettings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        goCardlessPaymentSettings.UseSandbox = model.UseSandbox;
        // Null inputs become empty strings and whitespace is trimmed, so the prefix checks and
        // IsNullOrEmpty tests later never see null.
        goCardlessPaymentSettings.TestAccessToken = (model.TestAccessToken ?? "").Trim();
        goCardlessPaymentSettings.TestWebhookSecret = (model.TestWebhookSecret ?? "").Trim();
        goCardlessPaymentSettings.LiveAccessToken = (model.LiveAccessToken ?? "").Trim();
        goCardlessPaymentSettings.LiveWebhookSecret = (model.LiveWebhookSecret ?? "").Trim();
        // Only a warning: a sandbox token not starting with "sandbox_" is still saved. An empty
        // token skips the check.
        if (goCardlessPaymentSettings.TestAccessToken.Length > 0 && !goCardlessPaymentSettings.TestAccessToken.StartsWith("sandbox_", StringComparison.Ordinal))
        {
            ShowWarning(await GetResourceAsync("Config.Errors.SandboxTokenFormat"));
        }
        if (goCardlessPaymentSettings.LiveAccessToken.Length > 0 && !goCardlessPaymentSettings.LiveAccessToken.StartsWith("live_", StringComparison.Ordinal))
        {
            ShowWarning(await GetResourceAsync("Config.Errors.LiveTokenFormat"));
        }
        // An id that is not a defined enum value falls back to OnClient, and for PaidOn below to
        // Instantly, so a tampered or stale form value cannot store an undefined enum.
        goCardlessPaymentSettings.PaymentFlow = Enum.IsDefined(typeof(GoCardlessPaymentFlow), model.PaymentFlowId) ? ((GoCardlessPaymentFlow)model.PaymentFlowId) : GoCardlessPaymentFlow.OnClient;
        goCardlessPaymentSettings.EnableFallback = model.EnableFallback;
        goCardlessPaymentSettings.PaidOn = Enum.IsDefined(typeof(GoCardlessPaidOn), model.PaidOnId) ? ((GoCardlessPaidOn)model.PaidOnId) : GoCardlessPaidOn.Instantly;
        var currencies = ParseCurrencyCodes(model.Currencies);
        // Any single unsupported code rejects the whole list. The warning names the first such
        // code and the stored Currencies value is left unchanged.
        var unsupported = currencies.FirstOrDefault(code => !GoCardlessCurrencyHelper.IsSupported(code));
        if (unsupported != null)
        {
            ShowWarning(string.Format(await GetResourceAsync("Config.Errors.UnsupportedCurrency"), unsupported));
        }
        else
        {
            // An empty list is replaced by GoCardlessDefaults.DefaultCurrencies; otherwise codes
            // are stored comma-joined, e.g. "GBP,EUR".
            goCardlessPaymentSettings.Currencies = (currencies.Any() ? string.Join(",", currencies) : GoCardlessDefaults.DefaultCurrencies);
        }
        var instantCurrencies = ParseCurrencyCodes(model.InstantCurrencies);
        // Unlike Currencies, an empty instant list is allowed and stored as an empty string. One
        // unsupported code keeps the old value.
        if (instantCurrencies.Any(code => !GoCardlessCurrencyHelper.IsInstantSupported(code)))
        {
            ShowWarning(await GetResourceAsync("Config.Errors.UnsupportedInstantCurrency"));
        }
        else
        {
            goCardlessPaymentSettings.InstantCurrencies = string.Join(",", instantCurrencies);
        }
        goCardlessPaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
        goCardlessPaymentSettings.CancelPaymentWithOrder = model.CancelPaymentWithOrder;
        string prefix = (model.TransactionPrefix ?? "").Trim();
        // An invalid prefix is not saved; the previous prefix stays and a warning is shown.
        if (GoCardlessTextHelper.IsValidPrefix(prefix))
        {
            goCardlessPaymentSettings.TransactionPrefix = prefix;
        }
        else
        {
            ShowWarning(await GetResourceAsync("Config.Errors.InvalidTransactionPrefix"));
        }
        // The description is stored only after passing through CleanDescriptionTemplate, never as
        // typed.
        goCardlessPaymentSettings.Description = GoCardlessTextHelper.CleanDescriptionTemplate(model.Description);
        goCardlessPaymentSettings.SendCustomerData = model.SendCustomerData;
        goCardlessPaymentSettings.SkipSuccessScreen = model.SkipSuccessScreen;
        goCardlessPaymentSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
        goCardlessPaymentSettings.AdditionalFee = model.AdditionalFee;
        goCardlessPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
        globalSettings.showDebugInfo = model.showDebugInfo;
        // Null or empty becomes "", otherwise the trimmed value is stored.
        globalSettings.SerialNumber = (string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim());
        // Saved with store id 0 and cache clearing off, so these two values are global even when a
        // store scope is active.
        await _settingService.SaveSettingAsync(globalSettings, x => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(globalSettings, x => x.SerialNumber, 0, false);
        // In nopCommerce this saves at the given scope when the override box is ticked or the
        // scope is 0. Otherwise it deletes the store-specific value so the store inherits the
        // global one. Cache clearing is off for each call and done once after the last save.
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.TestAccessToken, model.TestAccessToken_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.TestWebhookSecret, model.TestWebhookSecret_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.LiveAccessToken, model.LiveAccessToken_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.LiveWebhookSecret, model.LiveWebhookSecret_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.PaymentFlow, model.PaymentFlowId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.InstantCurrencies, model.InstantCurrencies_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.EnableFallback, model.EnableFallback_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.PaidOn, model.PaidOnId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.Currencies, model.Currencies_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.CancelPaymentWithOrder, model.CancelPaymentWithOrder_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.TransactionPrefix, model.TransactionPrefix_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.Description, model.Description_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.SendCustomerData, model.SendCustomerData_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.SkipSuccessScreen, model.SkipSuccessScreen_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(goCardlessPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
        // Single cache clear after all the saves above, so later reads in this request see the new
        // values.
        await _settingService.ClearCacheAsync();
        // Makes sure a store-0 RedirectionTip setting exists before the localized values in the
        // loop below are saved against it. This matters when the tip was saved only for one store.
        if (!await _settingService.SettingExistsAsync(goCardlessPaymentSettings, x => x.RedirectionTip, 0))
        {
            await _settingService.SaveSettingAsync(goCardlessPaymentSettings, x => x.RedirectionTip, 0, clearCache: true);
        }
        // Also drops the cached settings dictionary so the rendered page and other requests read
        // fresh values.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        foreach (ConfigurationModel.ConfigurationLocalizedModel locale in model.Locales)
        {
            // Each language's tip is trimmed, and a null value is saved as an empty string.
            await _localizationService.SaveLocalizedSettingAsync(goCardlessPaymentSettings, x => x.RedirectionTip, locale.LanguageId, (locale.RedirectionTip ?? "").Trim());
        }
        // Runs after the serial number is saved so the test-data plugin works from the new value.
        await _testDataPlugin.RefreshRegisterAsync();
        // Logs when debug was on at construction or has just been turned on, so the save that
        // enables debug is also logged. Access tokens pass through Mask and webhook secrets appear
        // only as "none" or "***".
        if (_showDebugInfo || model.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync($"StoreScope: {storeScope} | UseSandbox {goCardlessPaymentSettings.UseSandbox} | TestKey [{GoCardlessTextHelper.Mask(goCardlessPaymentSettings.TestAccessToken)}] | TestSecret [{(string.IsNullOrEmpty(goCardlessPaymentSettings.TestWebhookSecret) ? "none" : "***")}] | LiveKey [{GoCardlessTextHelper.Mask(goCardlessPaymentSettings.LiveAccessToken)}] | LiveSecret [{(string.IsNullOrEmpty(goCardlessPaymentSettings.LiveWebhookSecret) ? "none" : "***")}] | Flow {goCardlessPaymentSettings.PaymentFlow} | Instant {goCardlessPaymentSettings.InstantCurrencies} | Fallback {goCardlessPaymentSettings.EnableFallback} | PaidOn {goCardlessPaymentSettings.PaidOn} | Currencies {goCardlessPaymentSettings.Currencies} | Multi {goCardlessPaymentSettings.SupportMultiCurrency} | CancelOrder {goCardlessPaymentSettings.CancelPaymentWithOrder} | Prefix {goCardlessPaymentSettings.TransactionPrefix} | CustomerData {goCardlessPaymentSettings.SendCustomerData} | SkipSuccess {goCardlessPaymentSettings.SkipSuccessScreen}");
        }
        ShowSuccess(await _localizationService.GetResourceAsync("Admin.Configuration.Updated"));
        // Calls the GET action directly instead of redirecting, so the page is rebuilt from the
        // freshly saved settings and the success notification is shown with it.
        return await Configure();
    }
    /// <summary>
    /// Shares the Configure action name and is chosen when the form is posted with the "test"
    /// button instead of "save".
    /// </summary>
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("test")]
    public async Task<IActionResult> TestConnection()
    {
        int store = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        GoCardlessPaymentSettings settings = await _settingService.LoadSettingAsync<GoCardlessPaymentSettings>(store);
        try
        {
            // Each result pair becomes one notification. "Success" and "Info" are shown as
            // success, "Warning" as a warning, and any other type, including unknown ones, as an
            // error.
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
            await _logger.ErrorAsync("GoCardless connection test error | " + exc.Message, exc);
            ShowError(string.Format(await GetResourceAsync("Config.Errors.ConnectionTestFailed"), "GoCardless", exc.Message));
        }
        // Always redirects, so the page reloads from stored settings whatever the test result.
        return RedirectToConfigure();
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    [HttpPost]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            // Reinstalls the plugin's locale resources. Errors become an error notification, and
            // both paths redirect back to the configuration page.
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
    /// <summary>
    /// Protected by the plugin's own admin permission rather than the payment configuration
    /// permission used by the other actions.
    /// </summary>
    [CheckPermission(GoCardlessPermissions.ACCESS_ADMIN_AREA)]
    [HttpPost]
    public async Task<IActionResult> RefreshOrder(int id)
    {
        Order order = await _orderService.GetOrderByIdAsync(id);
        // A missing or soft-deleted order sends the admin to the order list, since there is no
        // edit page to return to.
        if (order == null || order.Deleted)
        {
            return RedirectToAction("List", "Order", new { area = "Admin" });
        }
        try
        {
            var (success, messages) = await _goCardlessPaymentManager.RefreshOrderAsync(order);
            // Messages are joined with no separator, so each must carry its own spacing. On
            // success they follow the success text and the whole string is trimmed.
            string text = string.Join("", messages);
            if (success)
            {
                ShowSuccess((await GetResourceAsync("Config.Refresh.Success") + text).Trim());
            }
            else
            {
                ShowError(string.Format(await GetResourceAsync("Config.Refresh.Failed"), text));
            }
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"GoCardless refresh error for Order #{id} | {exc.Message}", exc);
            ShowError(string.Format(await GetResourceAsync("Config.Refresh.Failed"), exc.Message));
        }
        // Success, failure and exception all return to the edit page of the same order.
        return RedirectToAction("Edit", "Order", new { area = "Admin", id });
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public IActionResult ClearLogFile()
    {
        // Runs on a plain request with no HTTP verb restriction and returns to the configuration
        // page.
        _zendatraLogger.ClearLogFile();
        return RedirectToConfigure();
    }
    [CheckPermission("Configuration.ManagePaymentMethods")]
    public async Task<IActionResult> GetLogFile()
    {
        // A null result, for example when the log cannot be read, redirects back instead of
        // sending a download. Otherwise the bytes are sent as text/plain under the log file's own
        // name.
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
        // On failure, the plugin's debug text is written only when debug is on, and each error it
        // holds is shown. On success a fixed English message is shown.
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
