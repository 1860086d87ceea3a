/*
 * Renders the GoCardless payment block on the admin order page, or empty content when the block
 * should not appear. InvokeAsync takes the order model from the widget's additionalData and passes
 * a chain of guards: model type and id, order-view permission, non-vendor user, an existing
 * undeleted order, and either stored transactions or this plugin as the payment method. It then
 * builds an AdminOrderModel from the order's transactions and refunds, converting UTC times to
 * user time and minor-unit amounts to formatted strings. Refunds are tied back to their
 * transaction's reference through a dictionary keyed by transaction id. Any exception is logged
 * and turned into empty content so the order page still renders.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Models;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Components;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Components
{
    [ViewComponent(Name = "GoCardlessAdminOrder")]
    public class GoCardlessAdminOrderViewComponent : NopViewComponent
    {
        #region Constants

        /// <summary>
        /// Per-customer generic attribute key: its stored bool becomes HideBlock, and the same
        /// string goes to the view as HideBlockAttributeName.
        /// </summary>
        private const string HIDE_BLOCK_ATTRIBUTE_NAME = "GoCardlessPayment.OrderPage.HideGoCardlessBlock";

        #endregion

        #region Fields

        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly IGoCardlessTransactionService _transactionService;
        private readonly IWorkContext _workContext;

        #endregion

        #region Ctor

        public GoCardlessAdminOrderViewComponent(IDateTimeHelper dateTimeHelper,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            ILogger logger,
            IOrderService orderService,
            IPermissionService permissionService,
            IGoCardlessTransactionService transactionService,
            IWorkContext workContext)
        {
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _logger = logger;
            _orderService = orderService;
            _permissionService = permissionService;
            _transactionService = transactionService;
            _workContext = workContext;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Every early exit returns empty content rather than an error, so a failed guard simply
        /// leaves the widget zone blank.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                // The type pattern fails for null or any non-OrderModel data, and a non-positive
                // Id is rejected before any database lookup.
                if (additionalData is not OrderModel orderModel || orderModel.Id <= 0)
                    return Content(string.Empty);

                if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
                    return Content(string.Empty);

                // Vendor accounts get no block even when they hold the order-view permission.
                if (await _workContext.GetCurrentVendorAsync() is not null)
                    return Content(string.Empty);

                var order = await _orderService.GetOrderByIdAsync(orderModel.Id);
                // The property pattern rejects both a missing order and a soft-deleted one.
                if (order is not { Deleted: false })
                    return Content(string.Empty);

                var transactions = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
                // The block shows when transactions exist, even if the payment method differs, or
                // when the order's method is this plugin (case-insensitive). An order with this
                // method but no transactions still gets a block with empty lists.
                if (!transactions.Any()
                    && !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.InvariantCultureIgnoreCase))
                    return Content(string.Empty);

                var customer = await _workContext.GetCurrentCustomerAsync();

                // ShowPendingInfo needs both a Pending payment status and at least one in-flight
                // transaction. For CanRefresh, && short-circuits, so the admin-area permission is
                // only checked when transactions exist.
                var model = new AdminOrderModel
                {
                    OrderId = order.Id,
                    ShowPendingInfo = order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Pending
                        && transactions.Any(t => t.IsInFlight),
                    CanRefresh = transactions.Any()
                        && await _permissionService.AuthorizeAsync(GoCardlessPermissions.ACCESS_ADMIN_AREA),
                    RefreshUrl = Url.Action(GoCardlessDefaults.RefreshOrderActionName,
                        GoCardlessDefaults.SettingsControllerName, new { area = AreaNames.ADMIN, id = order.Id }),
                    HideBlockAttributeName = HIDE_BLOCK_ATTRIBUTE_NAME,
                    HideBlock = await _genericAttributeService
                        .GetAttributeAsync<bool>(customer, HIDE_BLOCK_ATTRIBUTE_NAME)
                };

                foreach (var transaction in transactions)
                {
                    // Joins only the non-blank parts: cause "x" with a blank description gives
                    // "x", both present give "x · y", and neither gives an empty string.
                    var failure = string.Join(" · ", new[] { transaction.FailureCause, transaction.FailureDescription }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));

                    // Refunded is null rather than a formatted zero when RefundedMinor is not
                    // positive. FallbackOccurred counts only for instant transactions. GcStatus
                    // falls back to the billing request status when the payment status is blank.
                    // IsOrderPayment marks the transaction whose reference exactly matches the
                    // order's AuthorizationTransactionId.
                    model.Transactions.Add(new AdminOrderTransactionModel
                    {
                        Reference = transaction.Reference,
                        BillingRequestId = transaction.BillingRequestId,
                        MandateId = transaction.MandateId,
                        MandateStatus = transaction.MandateStatus,
                        PaymentId = transaction.PaymentId,
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(transaction.CreatedOnUtc, DateTimeKind.Utc),
                        Amount = GoCardlessCurrencyHelper.Format(transaction.AmountMinor, transaction.CurrencyCode),
                        Refunded = transaction.RefundedMinor > 0
                            ? GoCardlessCurrencyHelper.Format(transaction.RefundedMinor, transaction.CurrencyCode)
                            : null,
                        IsTest = transaction.IsTest,
                        IsDirectDebit = transaction.IsDirectDebit,
                        FallbackOccurred = transaction.IsInstant && transaction.FallbackOccurred,
                        Scheme = GoCardlessCurrencyHelper.GetSchemeName(transaction.Scheme),
                        Status = await _localizationService.GetLocalizedEnumAsync(transaction.Status),
                        GcStatus = string.IsNullOrWhiteSpace(transaction.PaymentStatus)
                            ? transaction.BillingRequestStatus
                            : transaction.PaymentStatus,
                        ChargeDate = transaction.ChargeDate?.ToString(GoCardlessDefaults.InvariantDateFormat, CultureInfo.InvariantCulture),
                        Failure = failure,
                        Note = transaction.Note,
                        IsOrderPayment = string.Equals(order.AuthorizationTransactionId,
                            transaction.Reference, StringComparison.Ordinal)
                    });
                }

                // A duplicate transaction Id would make ToDictionary throw, and the catch below
                // would then blank the whole block.
                var references = transactions.ToDictionary(t => t.Id, t => t.Reference);

                var refunds = await _transactionService.GetRefundsByOrderIdAsync(order.Id);
                foreach (var refund in refunds)
                {
                    // A refund whose TransactionId is not among this order's transactions gets an
                    // empty reference instead of failing.
                    model.Refunds.Add(new AdminOrderRefundModel
                    {
                        RefundId = refund.RefundId,
                        TransactionReference = references.TryGetValue(refund.TransactionId, out var reference) ? reference : "",
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(refund.CreatedOnUtc, DateTimeKind.Utc),
                        Amount = GoCardlessCurrencyHelper.Format(refund.AmountMinor, refund.CurrencyCode),
                        Status = await _localizationService.GetLocalizedEnumAsync(refund.Status),
                        GcStatus = refund.GcStatus,
                        IsExternal = refund.IsExternal,
                        Message = refund.Message
                    });
                }

                // The view path is built by concatenating the plugin folder, views folder and file
                // name constants.
                return await base.ViewAsync(PluginLog.Folder + Folders.Views + Files.AdminOrder, model);
            }
            catch (Exception exception)
            {
                // The widget zone is included in the message to show where the block failed. The
                // full exception is passed to the logger as well.
                await _logger.ErrorAsync(PluginLog.SystemName + ": Error in admin order payment block " + widgetZone
                    + ": " + exception.Message, exception);
                return Content(string.Empty);
            }
        }

        #endregion
    }
}
