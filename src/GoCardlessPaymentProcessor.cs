/*
 * Plugs GoCardless into nopCommerce checkout as a redirection payment method and adds an admin
 * widget to the order details page. At checkout, ProcessPaymentAsync places the order with Pending
 * status. PostProcessPaymentAsync then sends the browser to the plugin's redirect handler route,
 * keyed by the order GUID. Availability, refunds and retry checks are handed to
 * IGoCardlessPaymentManager, while capture, void and recurring billing always return errors.
 * Install, update and uninstall keep the settings, the active payment and widget lists, and a
 * schedule task in step, and every add path first checks for an existing entry.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Payments.GoCardlessPayment.Components;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Cms;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.GoCardlessPayment
{
    /// <summary>
    /// GoCardless payment processor.
    /// </summary>
    public class GoCardlessPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IGoCardlessPaymentManager _goCardlessPaymentManager;
        private readonly ILocalizationService _localizationService;
        private readonly INopUrlHelper _nopUrlHelper;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ISettingService _settingService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly GoCardlessPaymentSettings _goCardlessPaymentSettings;
        /// <summary>
        /// Copied from the settings once in the constructor, so this instance keeps that value even
        /// if the stored setting later changes.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public GoCardlessPaymentProcessor(IHttpContextAccessor httpContextAccessor,
            IGoCardlessPaymentManager goCardlessPaymentManager,
            ILocalizationService localizationService,
            INopUrlHelper nopUrlHelper,
            IOrderTotalCalculationService orderTotalCalculationService,
            IScheduleTaskService scheduleTaskService,
            ISettingService settingService,
            IShoppingCartService shoppingCartService,
            IWebHelper webHelper,
            ILogger logger,
            GoCardlessPaymentSettings goCardlessPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpContextAccessor = httpContextAccessor;
            _goCardlessPaymentManager = goCardlessPaymentManager;
            _localizationService = localizationService;
            _nopUrlHelper = nopUrlHelper;
            _orderTotalCalculationService = orderTotalCalculationService;
            _scheduleTaskService = scheduleTaskService;
            _settingService = settingService;
            _shoppingCartService = shoppingCartService;
            _webHelper = webHelper;
            _logger = logger;
            _goCardlessPaymentSettings = goCardlessPaymentSettings;
            _showDebugInfo = goCardlessPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Writes debug text only when debug info is enabled and a ZENDATRALogger was injected;
        /// otherwise the message is dropped without error.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Checkout finishes here without contacting GoCardless: the order is created as
            // Pending, and the payment itself starts after the redirect in
            // PostProcessPaymentAsync.
            return Task.FromResult(new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            });
        }

        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            // A null request or null order ends the step with no redirect, leaving the order as it
            // was placed.
            var order = postProcessPaymentRequest?.Order;
            if (order == null)
                return;

            // Builds an absolute URL with the current request's protocol, so an https checkout
            // yields an https link carrying orderGuid, which the handler uses to find the order.
            var redirectUrl = _nopUrlHelper.RouteUrl(GoCardlessDefaults.RedirectHandlerRoute,
                new { orderGuid = order.OrderGuid },
                _webHelper.GetCurrentRequestProtocol());

            if (_showDebugInfo)
                await LogAsync($"POSTPROCESS order #{order.Id} — browser redirect to {redirectUrl}");

            // Needs a live HttpContext; the redirect is written to the response of the checkout
            // request that triggered post-processing.
            _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
        }

        public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            // Checks run in order: an unconfigured plugin hides the method, then a recurring cart
            // hides it, then the manager's availability check decides. Any exception is logged and
            // returns false, which leaves the method visible.
            try
            {
                if (!_goCardlessPaymentManager.IsConfigured(_goCardlessPaymentSettings))
                    return true;

                // The null-conditional count means a null or empty cart skips the recurring check;
                // for a null cart, null > 0 is false, so the flow goes on to the availability
                // check.
                if (cart?.Count > 0 && await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                    return true;

                return !await _goCardlessPaymentManager.IsAvailableAsync(_goCardlessPaymentSettings);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Error in HidePaymentMethodAsync: " + ex.Message, ex);
                return false;
            }
        }

        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            // The order-total service works out the fee from the stored amount, treating it as a
            // percentage when AdditionalFeePercentage is true and as a fixed amount otherwise;
            // with the installed default of 0 no fee is added.
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _goCardlessPaymentSettings.AdditionalFee,
                _goCardlessPaymentSettings.AdditionalFeePercentage);
        }

        public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            // Always fails, in line with SupportCapture being false.
            var result = new CapturePaymentResult();
            result.AddError("Capture not available.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Full and partial refunds are left wholly to the manager, and its result is passed back
        /// unchanged.
        /// </summary>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
            => await _goCardlessPaymentManager.RefundAsync(refundPaymentRequest);

        public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            // Always fails, in line with SupportVoid being false.
            var result = new VoidPaymentResult();
            result.AddError("Void not available.");
            return Task.FromResult(result);
        }

        public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // A request with no initial order is treated as a first payment and gets the same
            // Pending result; any later cycle of a recurring order is rejected.
            if (processPaymentRequest.InitialOrder == null)
                return await ProcessPaymentAsync(processPaymentRequest);

            var result = new ProcessPaymentResult();
            result.AddError("Recurring payment not supported.");
            return result;
        }

        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult();
            result.AddError("Recurring not supported.");
            return Task.FromResult(result);
        }

        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            // Throws ArgumentNullException on a null order before the manager is asked whether the
            // payment can be retried.
            ArgumentNullException.ThrowIfNull(order);
            return await _goCardlessPaymentManager.CanRetryAsync(order);
        }

        /// <summary>
        /// The payment info step has no fields to check, so validation always passes and a blank
        /// ProcessPaymentRequest is returned.
        /// </summary>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form) => Task.FromResult<IList<string>>([]);
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form) => Task.FromResult(new ProcessPaymentRequest());

        /// <summary>
        /// Points the admin configure link at the plugin's settings page under the store's root
        /// location.
        /// </summary>
        public override string GetConfigurationPageUrl()
            => $"{_webHelper.GetStoreLocation()}Admin/GoCardlessPaymentSettings/Configure";

        public Type GetPublicViewComponent() => typeof(GoCardlessPaymentViewComponent);

        /// <summary>
        /// Capability flags read by the payment pipeline: refunds, including partial ones, are
        /// offered, while capture, void and recurring are not, matching the error-only methods
        /// above.
        /// </summary>
        public bool SupportCapture => false;
        public bool SupportPartiallyRefund => true;
        public bool SupportRefund => true;
        public bool SupportVoid => false;
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;
        /// <summary>
        /// Redirection together with SkipPaymentInfo false means the payment info step is still
        /// shown, rendered by the public view component, before the redirect.
        /// </summary>
        public PaymentMethodType PaymentMethodType => PaymentMethodType.Redirection;
        public bool SkipPaymentInfo => false;

        public async Task<string> GetPaymentMethodDescriptionAsync()
            => await _localizationService.GetResourceAsync(GoCardlessDefaults.PaymentMethodDescription);

        #endregion

        #region Widgets

        /// <summary>
        /// Only the admin order details block is registered, and every zone passed in gets the same
        /// admin order view component.
        /// </summary>
        public Task<IList<string>> GetWidgetZonesAsync()
            => Task.FromResult<IList<string>>([AdminWidgetZones.OrderDetailsBlock]);

        public Type GetWidgetViewComponent(string widgetZone)
            => typeof(GoCardlessAdminOrderViewComponent);

        /// <summary>
        /// Kept out of the admin widget list, so EnsureWidgetActiveAsync activates the widget in
        /// code.
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion

        #region Install / Uninstall

        public override async Task InstallAsync()
        {

            // Locale resources are installed first. Default settings are saved next, starting in
            // sandbox mode with Instant Bank Pay, fallback enabled and debug logging off.
            await InstallLocaleResources.InstallAsync();

            await _settingService.SaveSettingAsync(new GoCardlessPaymentSettings
            {
                UseSandbox = true,
                TestAccessToken = "",
                TestWebhookSecret = "",
                LiveAccessToken = "",
                LiveWebhookSecret = "",
                PaymentFlow = Domain.GoCardlessPaymentFlow.InstantBankPay,
                InstantCurrencies = GoCardlessDefaults.DefaultInstantCurrencies,
                EnableFallback = true,
                PaidOn = Domain.GoCardlessPaidOn.Confirmed,
                Currencies = GoCardlessDefaults.DefaultCurrencies,
                SupportMultiCurrency = true,
                CancelPaymentWithOrder = true,
                TransactionPrefix = "",
                Description = GoCardlessDefaults.DefaultDescription,
                SendCustomerData = true,
                SkipSuccessScreen = true,
                RedirectionTip = "",
                AdditionalFee = 0m,
                AdditionalFeePercentage = false,
                showDebugInfo = false,
                SerialNumber = "",
            });

            // Adds the plugin to the active payment methods only when it is absent, so a reinstall
            // creates no duplicate entry, and saves only when the list changed.
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            // Both helpers check before writing, so the same calls are safe to repeat in
            // UpdateAsync.
            await EnsureWidgetActiveAsync();
            await EnsureScheduleTaskAsync();

            // The base install runs only after all plugin-specific setup has been done.
            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {

            // Uninstall mirrors install: resources and settings go first, then the plugin is
            // removed from the active payment and widget lists, each saved only if the name was
            // present.
            await InstallLocaleResources.UnInstallAsync(GoCardlessDefaults.resources);
            await _settingService.DeleteSettingAsync<GoCardlessPaymentSettings>();

            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            // The task is looked up by type, the same key EnsureScheduleTaskAsync uses, and
            // deleted only when found.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(GoCardlessDefaults.TaskType);
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);

            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Refreshes locale resources, then re-runs the two ensure helpers, which add the
            // schedule task or widget activation only when absent.
            await InstallLocaleResources.UpdateAsync();
            await EnsureScheduleTaskAsync();
            await EnsureWidgetActiveAsync();
        }

        private async Task EnsureWidgetActiveAsync()
        {
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
                return;
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        private async Task EnsureScheduleTaskAsync()
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(GoCardlessDefaults.TaskType) != null)
                return;

            // StopOnError false keeps the task scheduled after a failed run, and it repeats every
            // TaskSeconds seconds.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = GoCardlessDefaults.TaskName,
                Seconds = GoCardlessDefaults.TaskSeconds,
                Type = GoCardlessDefaults.TaskType,
                Enabled = true,
                StopOnError = false
            });
        }

        #endregion
    }
}
