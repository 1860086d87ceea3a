using System.Diagnostics;
using System.Net;
using System.Text;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Models;
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Controllers;

public class GoCardlessPaymentController : BasePaymentController
{
    private readonly IGoCardlessPaymentManager _manager;
    private readonly IGoCardlessTransactionService _transactions;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly bool _showDeveloperInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    private const string LogPre = "MelveVo.Plugin.Payments.GoCardlessPayment.";
    private static long _lastIpBlockLogTicks;

    public GoCardlessPaymentController(
        IGoCardlessPaymentManager manager,
        IGoCardlessTransactionService transactions,
        IPaymentPluginManager paymentPluginManager,
        IOrderService orderService,
        ILocalizationService localizationService,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        GoCardlessPaymentSettings settings,
        ZENDATRALogger zendatraLogger)
    {
        _manager = manager;
        _transactions = transactions;
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _localizationService = localizationService;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _showDeveloperInfo = settings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #region Plugin installation check

    private async Task<bool> IsConfiguredAsync()
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        return (method is GoCardlessPaymentProcessor) && _paymentPluginManager.IsPluginActive(method);
    }

    private async Task<bool> IsInstalledAsync()
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        return method is GoCardlessPaymentProcessor;
    }

    #endregion

    #region Development diagnostics

    private Task LogActionAsync(string message)
    {
        return _showDeveloperInfo && _zendatraLogger != null
            ? _zendatraLogger.LogMessageAsync(message)
            : Task.CompletedTask;
    }

    #endregion

    #region Helpers

    private static string H(string value)
    {
        return WebUtility.HtmlEncode(value ?? "");
    }

    private string Protocol()
    {
        return _webHelper.GetCurrentRequestProtocol();
    }

    private string BackUrl(int orderId)
    {
        return Url.RouteUrl(GoCardlessDefaults.OrderDetailsRoute, new { orderId });
    }

    private string RetryUrl(Guid orderGuid)
    {
        return Url.RouteUrl(
            GoCardlessDefaults.RedirectHandlerRoute,
            new { orderGuid },
            Protocol());
    }

    private Func<string, string, string> ReturnFactory(Guid orderGuid)
    {
        return (reference, result) => Url.RouteUrl(
            GoCardlessDefaults.ReturnHandlerRoute,
            new { orderGuid, reference, result },
            Protocol());
    }

    private async Task<IActionResult> ErrorAsync(string warning, string returnUrl = null, string returnText = null,
        string retryUrl = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        if (!string.IsNullOrWhiteSpace(retryUrl))
        {
            model.RetryUrl = retryUrl;
            model.RetryText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.RetryExit");
        }

        model.Warnings.Add(warning);

        var view = await ResolveViewPathHelper.GetViewPathAsync("Error");
        return View(view, model);
    }

    private async Task<IActionResult> FailedAsync(Order order, string message, bool differentCustomer)
    {
        if (differentCustomer)
        {
            var homeUrl = Url.RouteUrl(GoCardlessDefaults.HomepageRoute);
            var homeText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.GoHome");
            return await ErrorAsync(message, homeUrl, homeText);
        }

        var retryUrl = await _manager.CanRetryAsync(order) ? RetryUrl(order.OrderGuid) : null;
        var returnUrl = BackUrl(order.Id);
        var returnText = await _localizationService.GetResourceAsync(
            GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.BackToOrders");
        return await ErrorAsync(message, returnUrl, returnText, retryUrl);
    }

    private async Task<IActionResult> CannotRetryAsync(Order order, bool differentCustomer)
    {
        if (differentCustomer)
        {
            var paid = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.AlreadyPaid");
            return await ErrorAsync(string.Format(paid, H(order.CustomOrderNumber)));
        }

        return RedirectToRoute(GoCardlessDefaults.CheckoutCompletedRoute, new { orderId = order.Id });
    }

    private async Task<IActionResult> PendingAsync(Order order, string reference, string result, int attempt,
        bool differentCustomer)
    {
        attempt = Math.Max(0, attempt);
        var model = new PendingModel
        {
            RefreshSeconds = GoCardlessDefaults.PendingRefreshSeconds,
            RefreshUrl = Url.RouteUrl(
                    GoCardlessDefaults.ReturnHandlerRoute,
                new
                {
                    orderGuid = order.OrderGuid,
                    reference,
                    result = string.IsNullOrWhiteSpace(result) ? GoCardlessDefaults.ResultSuccess : result,
                    attempt = attempt + 1
                },
                Protocol()),
            Finished = attempt >= GoCardlessDefaults.PendingMaxAttempts
        };

        if (differentCustomer)
        {
            model.BackUrl =
                Url.RouteUrl(GoCardlessDefaults.HomepageRoute);
            model.BackText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.GoHome");
        }
        else
        {
            model.BackUrl = BackUrl(order.Id);
            model.BackText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.BackToOrders");
        }

        var view = await ResolveViewPathHelper.GetViewPathAsync("Pending");
        return View(view, model);
    }

    private static bool IsPaid(PaymentStatus status)
    {
        return status is PaymentStatus.Authorized or PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
            or PaymentStatus.Refunded;
    }

    private static bool IsInFlight(GoCardlessTransaction transaction)
    {
        return transaction.Status is GoCardlessTransactionStatus.Created
            or GoCardlessTransactionStatus.Fulfilled
            or GoCardlessTransactionStatus.PaymentPending
            or GoCardlessTransactionStatus.Confirmed;
    }

    private static string Cut(string value, int max)
    {
        return GoCardlessTextHelper.Cut(value, max);
    }

    #endregion

    #region Browser return

    public async Task<IActionResult> RedirectHandler(Guid orderGuid)
    {
        if (!await IsConfiguredAsync())
        {
            throw new NopException("No active GoCardless payment method was found");
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        if (order is null || order.Deleted || order.CustomerId != customer.Id)
        {
            return Challenge();
        }

        if (_showDeveloperInfo)
        {
            await LogActionAsync(
                $"REDIRECT handler, order {order.Id}, status {order.PaymentStatus}, order status {order.OrderStatus}, method {order.PaymentMethodSystemName}, transaction {order.AuthorizationTransactionId}");
        }

        // Not a GoCardless order.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            return RedirectToRoute(GoCardlessDefaults.OrderDetailsRoute, new { orderId = order.Id });
        }

        if (order.PaymentStatus != PaymentStatus.Pending || order.OrderStatus == OrderStatus.Cancelled)
        {
            var notAwaiting = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.NotAwaiting");
            var back = H(order.CustomOrderNumber);
            var orderStatus = order.OrderStatus == OrderStatus.Cancelled
                ? await _localizationService.GetLocalizedEnumAsync(order.OrderStatus)
                : await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus);
            var warning = string.Format(notAwaiting, back, orderStatus);

            var returnUrl = BackUrl(order.Id);
            var returnText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.BackToOrders");
            return await ErrorAsync(warning, returnUrl, returnText);
        }

        try
        {
            var settings = await _manager.LoadSettingsAsync(order.StoreId);

            for (var pass = 0; pass < 2; pass++)
            {
                var stored = await _transactions.GetTransactionsByOrderIdAsync(order.Id);
                foreach (var open in stored.Where(IsInFlight).Take(3))
                {
                    var refreshed = await _manager.RefreshTransactionAsync(open, "Redirect");
                    if (_showDeveloperInfo)
                    {
                        await LogActionAsync(
                            $"REDIRECT refresh, order {order.Id}, reference {open.Reference}, state {refreshed.State}, query failed {refreshed.QueryFailed}, busy {refreshed.Busy}");
                    }
                }

                order = await _orderService.GetOrderByIdAsync(order.Id);
                if (IsPaid(order.PaymentStatus))
                {
                    return RedirectToRoute(GoCardlessDefaults.CheckoutCompletedRoute, new { orderId = order.Id });
                }

                stored = await _transactions.GetTransactionsByOrderIdAsync(order.Id);
                var active = stored.FirstOrDefault(t => t.IsInFlight);
                if (active != null)
                {
                    if (!active.IsDirectDebit)
                    {
                        return await PendingAsync(order, active.Reference, GoCardlessDefaults.ResultSuccess, 0, false);
                    }

                    var wait = await _localizationService.GetResourceAsync(
                        GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.MandateWait");
                    return await ErrorAsync(wait, BackUrl(order.Id),
                        await _localizationService.GetResourceAsync(GoCardlessDefaults.ResourcePrefix +
                            "Plugins.Payments.GoCardless.BackToOrders"));
                }

                var newest = stored.FirstOrDefault();
                if (newest is { Status: GoCardlessTransactionStatus.Created }
                    && !newest.ReturnedOnUtc.HasValue
                    && !string.IsNullOrWhiteSpace(newest.AuthorisationUrl)
                    && newest.CreatedOnUtc > DateTime.UtcNow.AddHours(-GoCardlessDefaults.ReuseAttemptHours)
                    && newest.FlowExpiresOnUtc.HasValue
                    && newest.FlowExpiresOnUtc.Value > DateTime.UtcNow.AddMinutes(GoCardlessDefaults.ReuseFlowMinMinutes)
                    && newest.IsTest == settings.UseSandbox
                    && string.Equals(newest.BillingRequestStatus,
                        GoCardlessDefaults.BillingRequestPendingCustomerApproval, StringComparison.OrdinalIgnoreCase))
                {
                    var charge = await _manager.GetChargeAsync(order, settings);
                    if (charge.AmountMinor == newest.AmountMinor
                        && charge.Instant == newest.IsInstant
                        && string.Equals(charge.CurrencyCode, newest.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_showDeveloperInfo)
                        {
                            await LogActionAsync(
                                $"REDIRECT resume, order {order.Id}, reference {newest.Reference}, flow returned without completion, reusing link");
                        }

                        return Redirect(newest.AuthorisationUrl);
                    }
                }

                var completed = false;
                foreach (var abandon in stored.Where(x => x.Status == GoCardlessTransactionStatus.Created).ToList())
                {
                    if (await _manager.AbandonAttemptAsync(abandon, "Redirect", false) == GoCardlessCancelResult.Completed)
                    {
                        await _manager.RefreshTransactionAsync(abandon, "Redirect");
                        completed = true;
                    }
                }

                if (completed && pass == 0)
                {
                    continue;
                }

                var transaction = await _manager.CreateAttemptAsync(order, ReturnFactory(order.OrderGuid));
                if (_showDeveloperInfo)
                {
                    await LogActionAsync(
                        $"REDIRECT new flow, order {order.Id}, reference {transaction.Reference}, authorisation {transaction.AuthorisationUrl}");
                }

                return Redirect(transaction.AuthorisationUrl);
            }

            var doublePaid = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.DoublePaid");
            var returnUrl = BackUrl(order.Id);
            var returnText = await _localizationService.GetResourceAsync(GoCardlessDefaults.ResourcePrefix +
                "Plugins.Payments.GoCardless.BackToOrders");
            return await ErrorAsync(doublePaid, returnUrl, returnText);
        }
        catch (GoCardlessException exc)
        {
            await _logger.ErrorAsync($"GoCardless payment: could not start checkout for order {order.Id}: {exc.Describe()}",
                exc);
            await _manager.SaveOrderNoteAsync(order, "GoCardless: " + exc.Describe());

            string message;
            if (exc.IsUnauthorized)
            {
                message = await _localizationService.GetResourceAsync(
                    GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.Unauthorized");
            }
            else
            {
                string text;
                if (exc.IsType(GoCardlessDefaults.ErrorTypeInvalidState) && exc.StatusCode == 0)
                {
                    text = await _localizationService.GetResourceAsync(GoCardlessDefaults.ResourcePrefix +
                        "Plugins.Payments.GoCardless.ChoseOther");
                }
                else
                {
                    text = string.Format(await _localizationService.GetResourceAsync(
                        GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.GatewayError"), H(exc.Describe()));
                }

                message = text;
            }

            var lastBack = BackUrl(order.Id);
            var lastReturnText = await _localizationService.GetResourceAsync(GoCardlessDefaults.ResourcePrefix +
                "Plugins.Payments.GoCardless.BackToOrders");
            return await ErrorAsync(message, lastBack, lastReturnText);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"GoCardless payment: could not start checkout for order {order.Id}: {exc.Message}", exc);
            var genericText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.Exception");
            var warning = string.Format(genericText, H(exc.Message));
            var genericBack = BackUrl(order.Id);
            var genericReturnText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.BackToOrders");
            return await ErrorAsync(warning, genericBack, genericReturnText);
        }
    }

    public async Task<IActionResult> ReturnHandler(Guid orderGuid, string reference, string result, int attempt = 0)
    {
        if (!await IsInstalledAsync())
        {
            throw new NopException("No active GoCardless payment method was found");
        }

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        var transaction = string.IsNullOrWhiteSpace(reference) ? null : await _transactions.GetTransactionByReferenceAsync(reference.Trim());
        if (order is null || order.Deleted || transaction is null || transaction.OrderId != order.Id)
        {
            var missing = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.MissingData");
            var returnUrl = Url.RouteUrl(GoCardlessDefaults.OrderHistoryRoute);
            var returnText = await _localizationService.GetResourceAsync(
                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.BackToOrders");
            return await ErrorAsync(missing, returnUrl, returnText);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var differentCustomer = customer == null || order.CustomerId != customer.Id;

        result = (result ?? "").Trim().ToLowerInvariant();

        // Only the first arrival is logged.
        if (_showDeveloperInfo && attempt == 0)
        {
            await LogActionAsync(
                $"RETURN {order.Id}, reference {transaction.Reference}, result {result}, query {Cut(Request.QueryString.Value, 300)}");
        }

        try
        {
            if (transaction.ReturnedOnUtc is null)
            {
                transaction.ReturnedOnUtc = DateTime.UtcNow;
                transaction.UpdatedOnUtc = DateTime.UtcNow;
                await _transactions.UpdateTransactionAsync(transaction);
            }

            for (var pass = 0; pass < 2; pass++)
            {
                var outcome = new GoCardlessProcessOutcome
                {
                    Transaction = transaction,
                    State = GoCardlessState.Unknown
                };
                if (!transaction.IsFinal)
                {
                    outcome = await _manager.RefreshTransactionAsync(transaction, "Return");
                }

                transaction = await _transactions.GetTransactionByIdAsync(transaction.Id) ?? transaction;
                order = await _orderService.GetOrderByIdAsync(order.Id);

                if (_showDeveloperInfo)
                {
                    await LogActionAsync(
                        $"RETURN result {order.Id}, reference {transaction.Reference}, result {result}, attempt {attempt}, used state {outcome.State}, query failed {outcome.QueryFailed}, busy {outcome.Busy}, status {transaction.Status}, payment {order.PaymentStatus}, different customer {differentCustomer}");
                }

                if (IsPaid(order.PaymentStatus))
                {
                    return await CannotRetryAsync(order, differentCustomer);
                }

                switch (transaction.Status)
                {
                    case GoCardlessTransactionStatus.Failed:
                    case GoCardlessTransactionStatus.Cancelled:
                    case GoCardlessTransactionStatus.ChargedBack:
                        var failed = await _localizationService.GetResourceAsync(
                            GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.OrderFailed");
                        return await FailedAsync(order, string.Format(failed, H(transaction.FailureDescription)).Trim(),
                            differentCustomer);

                    case GoCardlessTransactionStatus.Fulfilled:
                    case GoCardlessTransactionStatus.PaymentPending:
                    case GoCardlessTransactionStatus.Confirmed:
                    case GoCardlessTransactionStatus.PaidOut:
                        if (transaction.IsDirectDebit)
                        {
                            if (differentCustomer)
                            {
                                return await ErrorAsync(await _localizationService.GetResourceAsync(
                                        GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.MandateAccount"),
                                    Url.RouteUrl(GoCardlessDefaults.OrderHistoryRoute),
                                    await _localizationService.GetResourceAsync(GoCardlessDefaults.ResourcePrefix +
                                        "Plugins.Payments.GoCardless.BackToOrders"));
                            }

                            return RedirectToRoute(GoCardlessDefaults.CheckoutCompletedRoute, new { orderId = order.Id });
                        }

                        return await PendingAsync(order, transaction.Reference, GoCardlessDefaults.ResultSuccess, attempt,
                            differentCustomer);

                    case GoCardlessTransactionStatus.Created:
                        if (result == GoCardlessDefaults.ResultExit)
                        {
                            var cancelled = await _manager.AbandonAttemptAsync(transaction, "Return", true);
                            if (cancelled == GoCardlessCancelResult.Completed && pass == 0)
                            {
                                continue;
                            }

                            var unsettled = await _localizationService.GetResourceAsync(
                                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.Unsettled");
                            return await FailedAsync(order, unsettled, differentCustomer);
                        }

                        if (attempt >= GoCardlessDefaults.PendingMaxAttempts)
                        {
                            var notReport = await _localizationService.GetResourceAsync(
                                GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.LoadOrderReport");
                            return await FailedAsync(order, notReport, differentCustomer);
                        }

                        return await PendingAsync(order, transaction.Reference, result, attempt, differentCustomer);

                    default:
                        var errorOccured = await _localizationService.GetResourceAsync(
                            GoCardlessDefaults.ResourcePrefix + "Plugins.Payments.GoCardless.LoadOrderReport");
                        return await FailedAsync(order, errorOccured, differentCustomer);
                }
            }

            return await PendingAsync(order, transaction.Reference, result, attempt, differentCustomer);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"GoCardless payment: return handler failed for {reference}, order {order.Id}: {exc.Message}", exc);
            return await PendingAsync(order, transaction.Reference, result, attempt, differentCustomer);
        }
    }

    #endregion

    #region Webhook

    private static string EventResourceId(GoCardlessApiEvent incoming)
    {
        switch (incoming.ResourceType)
        {
            case GoCardlessDefaults.ResourceTypePayments:
                return incoming.Links?.Payment;
            case GoCardlessDefaults.ResourceTypeMandates:
                return incoming.Links?.Mandate;
            case GoCardlessDefaults.ResourceTypeBillingRequests:
                return incoming.Links?.BillingRequest;
            case GoCardlessDefaults.ResourceTypeRefunds:
                return incoming.Links?.Refund;
            default:
                return null;
        }
    }

    private static ContentResult Hide()
    {
        return new ContentResult
        {
            StatusCode = 404,
            Content = "Not found",
            ContentType = "text/plain"
        };
    }

    /// <summary>
    /// GoCardless webhook endpoint. Authenticates the raw body against the stored endpoint
    /// secrets, stores every supported event once and processes it.
    /// </summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Webhook()
    {
        if (!await IsInstalledAsync())
        {
            return Hide();
        }

        var maxBytes = GoCardlessDefaults.WebhookMaxBodyBytes;
        if (Request.ContentLength.HasValue && Request.ContentLength.Value > maxBytes)
        {
            return BadRequest();
        }

        byte[] body;
        using (var stream = new MemoryStream())
        {
            var buffer = new byte[16384];
            int read;
            while ((read = await Request.Body.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                if (stream.Length + read > maxBytes)
                {
                    return BadRequest();
                }

                stream.Write(buffer, 0, read);
            }

            body = stream.ToArray();
        }

        var signature = Request.Headers[GoCardlessDefaults.WebhookSignatureHeader].ToString();
        var origin = Request.Headers["Origin"].ToString();
        IList<GoCardlessWebhookSecret> secrets = await _manager.GetWebhookSecretsAsync();

        if (!string.IsNullOrWhiteSpace(origin))
        {
            var originIsTest = origin.Contains("api-sandbox.gocardless.com", StringComparison.OrdinalIgnoreCase);
            secrets = secrets
                .OrderBy(s => s.IsTest == originIsTest ? 0 : 1)
                .ToList();
        }

        var matched = secrets.FirstOrDefault(s => GoCardlessWebhookHelper.IsValidSignature(s.Secret, body, signature));
        if (matched is null)
        {
            var now = DateTime.UtcNow.Ticks;
            var last = Interlocked.Read(ref _lastIpBlockLogTicks);

            if (now - last > TimeSpan.TicksPerMinute &&
                Interlocked.CompareExchange(ref _lastIpBlockLogTicks, now, last) == last)
            {
                await _logger.WarningAsync(
                    $"GoCardless payment: a webhook request from {_webHelper.GetCurrentIpAddress()} carried a missing or invalid signature and was refused. GoCardless will disable a webhook endpoint once it has failed for 24 hours, so please confirm that the secret in GoCardless matches the one shown for the endpoint (checked against {secrets.Count} stored endpoint secrets).");
            }

            return StatusCode(GoCardlessDefaults.InvalidSignatureStatusCode);
        }

        JArray events;
        try
        {
            var root = GoCardlessApiClient.ParseJson(Encoding.UTF8.GetString(body)) as JObject;
            events = root?[GoCardlessDefaults.WebhookEventsKey] as JArray;
        }
        catch (JsonException exc)
        {
            if (_showDeveloperInfo)
            {
                await LogActionAsync("WEBHOOK unreadable body, " + exc.Message + ".");
            }

            return BadRequest();
        }

        if (events is null)
        {
            return BadRequest();
        }

        var serializer = JsonSerializer.Create(GoCardlessApiClient.SerializerSettings);
        var newRows = new List<GoCardlessEvent>();
        var used = 0;

        foreach (var token in events.OfType<JObject>())
        {
            GoCardlessApiEvent incoming;
            try
            {
                incoming = token.ToObject<GoCardlessApiEvent>(serializer);
            }
            catch (JsonException)
            {
                continue;
            }

            if (incoming is null || string.IsNullOrWhiteSpace(incoming.Id) ||
                !GoCardlessDefaults.WebhookResourceTypes.Contains(incoming.ResourceType ?? ""))
            {
                continue;
            }

            used++;

            var row = new GoCardlessEvent
            {
                EventId = Cut(incoming.Id, 40),
                ResourceType = Cut(incoming.ResourceType, 40),
                Action = Cut(incoming.Action, 60),
                ResourceId = Cut(EventResourceId(incoming), 40),
                Cause = Cut(incoming.Details?.Cause, 100),
                IsTest = matched.IsTest,
                Result = GoCardlessEventResult.Received,
                AttemptCount = 0,
                Body = Cut(token.ToString(Formatting.None), GoCardlessDefaults.EventBodyMaxLength),
                CreatedOnUtc = DateTime.UtcNow
            };

            try
            {
                if (await _transactions.TryInsertEventAsync(row))
                {
                    newRows.Add(row);
                }
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("GoCardless payment: could not store webhook event " + row.EventId + ": " + exc.Message, exc);

                // A database failure must not be answered with a success code.
                return StatusCode(500);
            }
        }

        if (_showDeveloperInfo)
        {
            await LogActionAsync(
                $"WEBHOOK {(matched.IsTest ? "test" : "live")}, total {events.Count}, used {used}, new {newRows.Count}, events: " +
                string.Join("",
                    newRows.Select(r => $"{r.EventId}|{r.ResourceType}|{r.Action}|{r.ResourceId}")));
        }

        if (used == 0)
        {
            return NoContent();
        }

        var watch = Stopwatch.StartNew();
        foreach (var group in newRows.GroupBy(r => (r.ResourceType, r.ResourceId)))
        {
            if (watch.Elapsed.TotalSeconds >= GoCardlessDefaults.WebhookInlineBudgetSeconds)
            {
                break;
            }

            try
            {
                await _manager.ProcessEventGroupAsync(group.ToList(), matched.StoreIds, true);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"GoCardless payment: webhook event {group.Key.ResourceType} {group.Key.ResourceId} could not be processed: {exc.Message}", exc);
            }
        }

        return Ok();
    }

    #endregion
}
