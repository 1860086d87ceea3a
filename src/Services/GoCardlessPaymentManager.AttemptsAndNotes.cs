/*
 * Starts a GoCardless payment for an order and keeps the order's note trail. CreateAttemptAsync
 * creates a billing request, retrying with a changed request when GoCardless rejects fallback or
 * the instant scheme. It then creates the hosted checkout flow, cancels the billing request if no
 * flow can be made, and only then stores a GoCardlessTransaction and writes the notes gathered on
 * the way. CanRetryAsync allows a new attempt only while the order awaits payment and none of its
 * transactions is in flight. Every note goes through SaveOrderNoteAsync, which
 * AddCustomerNoteAsync feeds with localized, customer-visible text.
 */
using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Implementation of <see cref="IGoCardlessPaymentManager"/>
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Create

    /// <summary>
    /// Create the GoCardless billing request and the hosted-flow URL for an order
    /// </summary>
    public virtual async Task<GoCardlessTransaction> CreateAttemptAsync(Order order, Func<string, string, string> buildReturnUrl)
    {
        ArgumentNullException.ThrowIfNull(order, nameof(order));
        ArgumentNullException.ThrowIfNull(buildReturnUrl, nameof(buildReturnUrl));

        // Settings are loaded for the order's store, so each store can have its own configuration;
        // an unconfigured store fails before any GoCardless call.
        var settings = await LoadSettingsAsync(order.StoreId);
        if (!IsConfigured(settings))
            throw new GoCardlessException(401, "invalid_api_usage", "GoCardless plugin is not configured.", null, null);

        var credentials = GetCredentials(settings, settings.UseSandbox);
        // The charge is mutable: a Direct Debit retry below changes its Instant flag and Scheme,
        // and the stored transaction reads those changed values.
        var charge = await GetChargeAsync(order, settings);
        // A zero or negative amount is rejected here, before any request is sent.
        if (charge.AmountMinor <= 0)
        {
            throw new GoCardlessException(0, "instant_minimum_amount",
                $"Order total {FormatMinor(charge.AmountMinor, charge.CurrencyCode)} is below GoCardless' Instant Bank Pay minimum. Increase the plugin's Amount to charge for this currency.", null, null);
        }

        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        var orderNumber = GetOrderNumber(order);
        // The reference is reused in every idempotency key and in both return URLs, so it ties the
        // billing request, the flow and the checkout return together.
        var reference = await GenerateReferenceAsync(settings, order);
        var description = GoCardlessTextHelper.BuildDescription(settings.Description, orderNumber, store?.Name);

        var notes = new List<string>();
        // Fallback is only requested for instant charges whose store enables it.
        var fallback = charge.Instant && settings.EnableFallback;
        var request = BuildBillingRequest(charge, fallback, description, orderNumber, order.OrderGuid.ToString());
        // Each request variant gets its own idempotency key, so a changed body is not matched
        // against the key of an earlier attempt.
        var key = GoCardlessReference.BillingRequestKey(reference, GoCardlessReference.BillingRequestFirst);
        var triedWithoutFallback = false;
        var triedDirectDebit = false;
        GoCardlessApiBillingRequest billingRequest = null;

        // The loop ends on success or on an error that no filter matches. Each filter can fire
        // once: the first needs fallback still on, and the second needs an instant charge. For
        // example, an instant charge with fallback that fails on fallback_enabled is resent
        // without it, and if that is refused it is resent as Direct Debit; a third failure
        // propagates. That makes at most three attempts.
        while (billingRequest is null)
        {
            try
            {
                billingRequest = await _apiClient.CreateBillingRequestAsync(credentials, request, key, GoCardlessDefaults.CreateTimeoutSeconds);
            }
            catch (GoCardlessException exception) when (charge.Instant && fallback && !triedWithoutFallback && exception.IsValidation && exception.HasPointer("fallback_enabled"))
            {
                // Filters are tried in order, so a fallback error is first retried as instant
                // without fallback and only a later refusal switches scheme.
                triedWithoutFallback = true;
                fallback = false;
                request = BuildBillingRequest(charge, false, description, orderNumber, order.OrderGuid.ToString());
                key = GoCardlessReference.BillingRequestKey(reference, GoCardlessReference.BillingRequestNoFallback);
                notes.Add("Retrying GoCardless without fallback because: " + exception.Describe() + ".");
            }
            catch (GoCardlessException exception) when (charge.Instant && !triedDirectDebit && !exception.IsUnauthorized && (exception.IsValidation || exception.IsForbidden)
                && settings.PaymentFlow != GoCardlessPaymentFlow.InstantBankPayOnly && GoCardlessCurrencyHelper.GetDirectDebitScheme(charge.CurrencyCode) != null)
            {
                triedDirectDebit = true;
                fallback = false;
                // From here on the payment is Direct Debit, so the flow locks the currency and the
                // transaction records this scheme.
                charge.Instant = false;
                charge.Scheme = GoCardlessCurrencyHelper.GetDirectDebitScheme(charge.CurrencyCode);
                request = BuildBillingRequest(charge, false, description, orderNumber, order.OrderGuid.ToString());
                key = GoCardlessReference.BillingRequestKey(reference, GoCardlessReference.BillingRequestDirectDebit);
                notes.Add($"Instant Bank Pay for {FormatMinor(charge.AmountMinor, charge.CurrencyCode)} was refused because: {exception.Describe()}. Retrying GoCardless as a {GoCardlessCurrencyHelper.GetSchemeName(charge.Scheme)} Direct Debit.");
            }
        }

        // Return URLs carry the reference and the result, so the return handler can tell success
        // from the customer leaving. LockCurrency and SkipSuccessScreen are either true or null,
        // never false.
        var flowRequest = new GoCardlessApiBillingRequestFlowCreate
        {
            RedirectUri = buildReturnUrl(reference, GoCardlessDefaults.ResultSuccess),
            ExitUri = buildReturnUrl(reference, GoCardlessDefaults.ResultExit),
            Language = await GetLanguageCodeAsync(order),
            LockCurrency = charge.Instant ? null : true,
            SkipSuccessScreen = settings.SkipSuccessScreen ? true : null,
            PrefilledCustomer = settings.SendCustomerData ? await PreparePrefilledCustomerAsync(order) : null,
            Links = new GoCardlessApiBillingRequestFlowLinks { BillingRequest = billingRequest.Id }
        };

        var flowKey = GoCardlessReference.FlowKey(reference, GoCardlessReference.FlowFirst);
        GoCardlessApiBillingRequestFlow flow = null;

        try
        {
            // The filter needs prefill still present, so at most one retry without it is made; any
            // other error leaves the loop.
            while (flow is null)
            {
                try
                {
                    flow = await _apiClient.CreateBillingRequestFlowAsync(credentials, flowRequest, flowKey, GoCardlessDefaults.CreateTimeoutSeconds);
                }
                catch (GoCardlessException exception) when (flowRequest.PrefilledCustomer is not null && exception.IsValidation && exception.HasPointer("prefilled_customer"))
                {
                    // Never let prefilled customer data block the payment
                    flowRequest.PrefilledCustomer = null;
                    flowKey = GoCardlessReference.FlowKey(reference, GoCardlessReference.FlowNoPrefill);
                    notes.Add("Retrying the GoCardless checkout without prefilled customer data because: " + exception.Describe() + ".");
                }
            }
        }
        catch (Exception exception)
        {
            // Don't leave an orphan billing request behind when we can't take the customer to checkout
            try
            {
                // The original error is rethrown below whether or not this cancel works; a cancel
                // failure is only logged when debug output is on.
                await _apiClient.CancelBillingRequestAsync(credentials, billingRequest.Id, GoCardlessDefaults.ActionTimeoutSeconds);
            }
            catch (Exception cancelException)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"GoCardless: failed to cancel orphan billing request for order #{order.Id}, billing request {billingRequest.Id}: {cancelException.Message}");
            }

            if (_showDebugInfo)
                await LogDebugAsync($"GoCardless: failed to create the hosted flow for order #{order.Id}, reference {reference}: {(exception as GoCardlessException)?.Describe() ?? exception.Message}");
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }

        var now = DateTime.UtcNow;
        // Scheme comes from GoCardless' payment request for instant charges and from the charge
        // for Direct Debit. A flow without a parseable expiry gets FlowLifetimeDays from now, and
        // polling starts FirstCheckMinutes after creation.
        var transaction = new GoCardlessTransaction
        {
            StoreId = order.StoreId,
            OrderId = order.Id,
            CustomerId = order.CustomerId,
            OrderGuid = order.OrderGuid,
            Reference = reference,
            IsTest = credentials.IsTest,
            IsInstant = charge.Instant,
            FallbackEnabled = charge.Instant && fallback,
            FallbackOccurred = false,
            AmountMinor = charge.AmountMinor,
            CurrencyCode = charge.CurrencyCode,
            Scheme = Cut(charge.Instant ? billingRequest.PaymentRequest?.Scheme : charge.Scheme, 40),
            BillingRequestId = Cut(billingRequest.Id, 40),
            BillingRequestFlowId = Cut(flow.Id, 40),
            BillingRequestStatus = Cut(billingRequest.Status, 30),
            AuthorisationUrl = Cut(flow.AuthorisationUrl, 1000),
            FlowExpiresOnUtc = GoCardlessStateMapper.ParseDate(flow.ExpiresAt) ?? now.AddDays(GoCardlessDefaults.FlowLifetimeDays),
            GcCustomerId = Cut(billingRequest.Links?.Customer, 40),
            Status = GoCardlessTransactionStatus.Created,
            NextCheckOnUtc = now.AddMinutes(GoCardlessDefaults.FirstCheckMinutes),
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
        // Notes are written only after the transaction is stored; if flow creation failed the
        // method has already thrown and no notes are saved.
        await _transactionService.InsertTransactionAsync(transaction);

        // Retry reasons are written in the order they happened, before the summary note.
        foreach (var note in notes)
            await SaveOrderNoteAsync(order, note);

        await SaveOrderNoteAsync(order, $"GoCardless payment ready. Reference: {reference}, Amount: {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)}, Mode: {DescribeEnvironment(transaction)}{(transaction.FallbackEnabled ? ", fallback" : "")}, Flow: {DescribeFlow(transaction)}, Billing request: {transaction.BillingRequestId}.");

        if (_showDebugInfo)
            await LogDebugAsync($"GoCardless: created payment for order #{order.Id}, reference {reference}, amount {FormatMinor(transaction.AmountMinor, transaction.CurrencyCode)}, mode {DescribeEnvironment(transaction)}, flow {DescribeFlow(transaction)}, billing request {transaction.BillingRequestId}, billing request flow {transaction.BillingRequestFlowId}, authorisation URL {transaction.AuthorisationUrl}");

        return transaction;
    }

    #endregion

    #region Retry

    /// <inheritdoc />
    public virtual async Task<bool> CanRetryAsync(Order order)
    {
        // Only pending, not deleted, not cancelled orders can start another attempt.
        if (order is null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus != PaymentStatus.Pending)
            return false;

        // An order with no transactions at all can retry; a single in-flight one blocks it.
        var activeTransactions = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
        return !activeTransactions.Any(transaction => transaction.IsInFlight);
    }

    #endregion

    #region Notes

    /// <summary>
    /// Save an order note
    /// </summary>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // A missing order or blank note is dropped without error.
        if (order is null || string.IsNullOrWhiteSpace(note))
            return;

        // Error notes also go to the system log with the order id, besides the order note.
        if (error)
            await _logger.ErrorAsync($"GoCardless: order #{order.Id}. {note}");

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Add customer notes for the order in the customer's language
    /// </summary>
    public virtual async Task AddCustomerNoteAsync(Order order, string resourceKey, params object[] args)
    {
        if (order is null || string.IsNullOrWhiteSpace(resourceKey))
            return;

        // The resource is looked up in the order's customer language, not the current request's.
        var template = await _localizationService.GetResourceAsync("Plugins.Payments.GoCardlessPayment.Notes." + resourceKey, order.CustomerLanguageId, true, string.Empty, false);
        // Formatting is skipped without arguments, so a template with literal braces stays intact.
        if (args is { Length: > 0 })
        {
            try
            {
                template = string.Format(template, args);
            }
            catch (FormatException)
            {
                // Keep the raw note if the translation has unexpected placeholders
            }
        }

        // These notes are always visible to the customer.
        await SaveOrderNoteAsync(order, template, displayToCustomer: true);
    }

    /// <summary>
    /// Add a customer note about a failed payment
    /// </summary>
    public virtual async Task AddPaymentFailedNoteAsync(Order order)
    {
        // Uses the PaymentFailed resource with no arguments.
        await AddCustomerNoteAsync(order, "PaymentFailed");
    }

    #endregion
}
