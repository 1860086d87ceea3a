using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Extensions;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Orchestrates GoCardless transaction lifecycle for nopCommerce order processing actions.
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Private methods

    /// <summary>
    /// Asynchronously cancels a payment transaction and returns the updated transaction record.
    /// </summary>
    /// <returns>The <see cref="GoCardlessTransaction"/> whose payment was cancelled.</returns>
    private async Task<GoCardlessTransaction> CancelTransactionAsync(Order order)
    {
        var transaction = await _transactionService.GetTransactionByOrderIdAsync(order.Id);
        if (transaction == null)
            throw new NopException(Plugin.Resources.Get("Payment.Process.TransactionMissing"));

        if (string.IsNullOrEmpty(transaction.PaymentId) &&
            (string.Equals(transaction.Status, GoCardlessDefaults.Statuses.PendingCustomerNotice, StringComparison.OrdinalIgnoreCase) ||
             ActivityCategory(transaction.PaymentStatus) == PaymentActivityCategory.NoPaymentTaken))
            return transaction;

        await CancelStartingPaymentAsync(transaction);

        transaction.PaymentStatus = GoCardlessDefaults.EffectivePaymentStatuses.Cancelled;
        await _transactionService.UpdateTransactionAsync(transaction);
        order.PaymentStatus = PaymentStatus.Voided;
        await _orderService.UpdateOrderAsync(order);

        return transaction;
    }

    private async Task<string> BuildRefundNoteContentAsync(GoCardlessException exception, string paymentStatus, string currencyCode)
    {
        var messageKey = IsSchemeCapabilityError(exception)
            ? "Payment.Refund.SchemeCapability"
            : "Payment.Refund.Failed";
        var note = string.Format(
            await _localizationService.GetResourceAsync(messageKey),
            NormalizePaymentDisplayStatus(paymentStatus),
            exception.StatusCode,
            exception.Describe()).TrimEnd('.');

        if (BuildSuggestedDate(exception, currencyCode) is { } suggestedDate)
        {
            note += await _localizationService.GetResourceAsync("Payment.Refund.SuggestedDate");
            note += suggestedDate;
        }

        return note + ".";
    }

    /// <summary>
    /// Gets whether the payment status means the order was already authorized, paid or refunded.
    /// </summary>
    private static bool IsProcessedPaymentStatus(PaymentStatus paymentStatus)
    {
        switch (paymentStatus)
        {
            case PaymentStatus.Authorized:
            case PaymentStatus.Paid:
            case PaymentStatus.PartiallyRefunded:
                return true;
        }

        return paymentStatus == PaymentStatus.Refunded;
    }

    /// <summary>
    /// Gets whether the order's authorization transaction id is the given reference.
    /// </summary>
    private static bool HasAuthorizationReference(Order order, string reference)
    {
        return string.Equals(order.AuthorizationTransactionId?.Trim(), reference, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets whether the order was processed under another authorization reference.
    /// </summary>
    private static bool IsProcessedByAnotherReference(Order order, string reference)
    {
        return IsProcessedPaymentStatus(order.PaymentStatus)
            && !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId)
            && !HasAuthorizationReference(order, reference);
    }

    /// <summary>
    /// Gets whether the order was processed under the given authorization reference.
    /// </summary>
    private static bool IsProcessedByReference(Order order, string reference)
    {
        return order != null
            && IsProcessedPaymentStatus(order.PaymentStatus)
            && HasAuthorizationReference(order, reference);
    }

    private static string DescribeException(GoCardlessException exception)
    {
        return exception?.Describe() ?? "";
    }

    /// <summary>
    /// Joins the provider's cause and description, or returns null when both are empty.
    /// </summary>
    private static string DescribeProviderState(GoCardlessPaymentState state)
    {
        var text = (state.Cause + " " + state.Description).Trim();
        if (text.Length <= 0)
            return null;

        return text;
    }

    /// <summary>
    /// Returns why the order must not be synchronized with the transaction, or null when it may be.
    /// </summary>
    private static string GetOrderSkipReason(Order order, GoCardlessTransaction transaction)
    {
        if (order == null || order.Deleted)
            return $"Order {transaction.OrderId} not found";

        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return $"Order {order.Id} is paid through: {order.PaymentMethodSystemName}";

        if (order.OrderStatus == OrderStatus.Cancelled)
            return $"Order {order.Id} is cancelled and cannot be synced";

        return null;
    }

    /// <summary>
    /// Copies the transaction's provider identifiers and status onto the order.
    /// </summary>
    private static void ApplyTransactionToOrder(Order order, GoCardlessTransaction transaction)
    {
        order.AuthorizationTransactionId = transaction.Reference;
        if (!string.IsNullOrWhiteSpace(transaction.BillingRequestId))
            order.AuthorizationTransactionCode = transaction.BillingRequestId;

        order.AuthorizationTransactionResult = "GoCardless";
        if (!string.IsNullOrWhiteSpace(transaction.PaymentId))
            order.CaptureTransactionId = transaction.PaymentId;

        order.CaptureTransactionResult = Truncate(transaction.PaymentStatus, 400);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Refunds the provider payment of an order, or cancels its mandate when no payment was taken.
    /// </summary>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        if (refundPaymentRequest == null)
            throw new ArgumentNullException(nameof(refundPaymentRequest));

        #region Load original transaction & order

        var order = refundPaymentRequest.Order ?? throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Refund.OrderNotSet"));
        var original = await _transactionService.GetTransactionByOrderIdAsync(order.Id)
            ?? throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Refund.OriginalTransactionNotFound"));

        #endregion

        #region Build the provider request from operation state

        var settings = await LoadSettingsForProcessingAsync(order, redirectFlow: false);
        var credentials = settings == null ? null : CheckoutService.GetCredentials(settings, settings.UseSandbox);
        string PaymentRefundReason() => SanitizeReference(PluginUtilities.TryGetState(original, PluginLog.StateJson)?.Subject.Reason, 22);

        var isMandateRefund = ActivityCategory(original.PaymentStatus) == PaymentActivityCategory.NoPaymentTaken;
        var amount = System.Math.Abs(refundPaymentRequest.AmountToRefund);
        var currencyIsoCode = order.CustomerCurrencyCode ?? original.CurrencyIsoCode;
        var refundReference = PluginUtilities.BuildReference(GoCardlessDefaults.ReferencePrefixes.InstalmentSchemeRefund, original.Reference, original.Id);
        var refundReason = PaymentRefundReason();
        GoCardlessApiResponse response;
        try
        {
            response = isMandateRefund
                ? await _paymentApiClient.ForceCancelMandateAsync(credentials, mandateId: original.MandateId, reason: refundReason,
                    requestTimeoutSeconds: GoCardlessDefaults.DefaultRequestTimeoutSeconds)
                : await _paymentApiClient.CreateRefundAsync(credentials, new GoCardlessApiRefundRequest(
                    paymentId: original.PaymentId,
                    amount: amount,
                    currency: currencyIsoCode,
                    reference: refundReference,
                    reason: refundReason,
                    idempotencyKey: refundReference,
                    metadata: PluginUtilities.BuildOrderMetadata(order)),
                    GoCardlessDefaults.DefaultRequestTimeoutSeconds);
        }
        catch (GoCardlessException exception)
        {
            #region HTTP 202 — paid out, refund accepted pending confirmation

            if (exception.IsPaidOutAccepted)
            {
                if (!isMandateRefund)
                    await TryPersistProviderStateAsync(original.Id,
                        transaction => new GoCardlessPaymentState
                        {
                            RefundStatus = GoCardlessDefaults.Statuses.PaidOut,
                            Cause = exception.Cause,
                            Description = exception.Description,
                            HttpCode = exception.StatusCode,
                            ByClient = false
                        }.ApplyTo(transaction));

                await SaveOrderNoteAsync(order, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Refund.PaidOutPending"), addToHistory: true, sendToCustomer: false);

                return new RefundPaymentResult
                {
                    NewPaymentStatus = isMandateRefund ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded
                };
            }

            #endregion

            #region HTTP 403 — scheme doesn't support refunds

            if (exception.IsForbidden && isMandateRefund)
                return new RefundPaymentResult { Errors = new List<string> { await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Refund.NotFulfilled") } };

            if (exception.IsForbidden)
            {
                if (!isMandateRefund)
                    await TryPersistProviderStateAsync(original.Id,
                        transaction => new GoCardlessPaymentState
                        {
                            RefundStatus = GoCardlessDefaults.EffectivePaymentStatuses.Failed,
                            Cause = exception.Cause,
                            Description = exception.Description,
                            HttpCode = exception.StatusCode,
                            ByClient = false
                        }.ApplyTo(transaction));

                var capabilityNote = await BuildRefundNoteContentAsync(exception, original.PaymentStatus, currencyIsoCode);

                await SaveOrderNoteAsync(order, capabilityNote, addToHistory: true, sendToCustomer: false);

                return new RefundPaymentResult { Errors = new List<string> { capabilityNote } };
            }

            #endregion

            #region Other GoCardless errors → rethrow with code

            if (!isMandateRefund)
                await TryPersistProviderStateAsync(original.Id,
                    transaction => new GoCardlessPaymentState
                    {
                        RefundStatus = GoCardlessDefaults.EffectivePaymentStatuses.Failed,
                        Cause = exception.Cause,
                        Description = exception.Description,
                        HttpCode = exception.StatusCode,
                        ByClient = false
                    }.ApplyTo(transaction));

            throw new NopException(string.Format(await _localizationService.GetResourceAsync("Payment.Refund.Failed"), (int)exception.StatusCode) + ": " + exception.Describe(), exception);
            #endregion
        }

        #endregion

        #region Create transaction for refund

        var transactionForRefund = isMandateRefund
            ? new GoCardlessTransaction
            {
                OrderId = original.OrderId, Type = TransactionType.Refund, PaymentMethodSystemName = PluginLog.SystemName,
                CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow, Amount = amount, CurrencyIsoCode = currencyIsoCode,
                Reference = original.Reference, MandateId = original.MandateId, CustomerId = original.CustomerId, BankAccountId = original.BankAccountId
            }
            : await GetRefundTransactionAsync(original, refundPaymentRequest);
        PluginUtilities.ApplyRefundResult(transactionForRefund, response);

        // A full refund reaches Refunded; a partial refund stays PartiallyRefunded.
        var paymentStatus = isMandateRefund ? PaymentStatus.Refunded
            : refundPaymentRequest.AmountToRefund >= order.OrderTotal
                ? PaymentStatus.Refunded
                : PaymentStatus.PartiallyRefunded;

        transactionForRefund.PaymentStatus = paymentStatus.ToString();

        await _transactionService.CreateTransactionForRefundAsync(transactionForRefund, original.Id, response.RefundDescriptor);

        #endregion

        return new RefundPaymentResult { NewPaymentStatus = paymentStatus };
    }

    /// <summary>
    /// Cancels every still-open transaction tied to the given order and records the outcome as a
    /// plugin order note (continue-on-error so one failure does not block the others).
    /// </summary>
    public virtual async Task CancelOpenPaymentsAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        var transactions = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
        var open = transactions.Where(t => !t.IsFinal).ToList();

        foreach (var row in open)
        {
            try
            {
                await PerformTransactionGetReferenceAsync(row, _reason, GoCardlessDefaults.QueryTimeoutSeconds, null, 2000);

                // Cancellation targets the transaction state reconciled above, not the pre-refresh snapshot.
                var transaction = await _transactionService.GetTransactionByIdAsync(row.Id);
                if (transaction == null || transaction.IsFinal)
                    continue;

                var outcome = await ExecuteInFlightOperationAsync(transaction,
                    _reason, 2000,
                    () => ProcessByIdAsync(transaction.Id));
                if (outcome.Busy)
                    await SaveOrderNoteAsync(order,
                        await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.AlreadyInProgress")
                            + transaction.Reference + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Void.SinceNoPayment"),
                        addToHistory: true, sendToCustomer: false);
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.ErrorLog") + row.Reference + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Log.OrderId") + order.Id + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Log.Exception") + exception.Message, exception);
                await SaveOrderNoteAsync(order,
                    await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.AlreadyInProgress") + row.Reference + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.ErrorPrefix") + exception.Message + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Log.OrderStatusMismatch"),
                    addToHistory: false, sendToCustomer: false);
            }
        }
    }

    /// <summary>
    /// Tests whether the provider accepts a candidate configuration without saving or replacing it.
    /// </summary>
    public virtual async Task<IList<(string Type, string Message)>> TestConnectionAsync(GoCardlessPaymentSettings settings)
    {
        var messages = new List<(string Type, string Message)>();

        if (settings == null || !IsConfigured(settings))
        {
            messages.Add((TestMessageTypes.Error, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NotEnough")));
            return messages;
        }

        var credentials = GetCredentials(settings, settings.UseSandbox);
        var host = new Uri(credentials.BaseUrl).Host;

        try
        {
            var creditors = await _paymentApiClient.ListCreditorsAsync(credentials, GoCardlessDefaults.QueryTimeoutSeconds);
            var creditor = creditors?.FirstOrDefault(c => c != null);

            if (creditor == null)
                messages.Add((TestMessageTypes.Error, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NoCreditor")));
            else
            {
                messages.Add((TestMessageTypes.Success,
                    string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Reached"),
                        host, creditor.Name ?? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown"), creditor.Id ?? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown"))));

                // Non-terminal verification states keep the card in pending mode but remain connected.
                if (!string.Equals(creditor.VerificationStatus, GoCardlessDefaults.Statuses.Success, StringComparison.OrdinalIgnoreCase))
                    messages.Add((TestMessageTypes.Warning,
                        string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Verification"), string.IsNullOrWhiteSpace(creditor.VerificationStatus) ? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown") : creditor.VerificationStatus)));

                var schemes = (creditor.SchemeIdentifiers ?? new())
                    .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Scheme)
                        && string.Equals(s.Status, GoCardlessDefaults.Statuses.Enabled, StringComparison.OrdinalIgnoreCase))
                    .Select(s => string.IsNullOrWhiteSpace(s.Currency) ? s.Scheme : s.Scheme + "/" + s.Currency)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (schemes.Any())
                    messages.Add((TestMessageTypes.Info,
                        string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Schemes"), string.Join(", ", schemes))));

                // Refund capability is reported by the API for the configured creditor.
                if (creditor.CanCreateRefunds == true)
                    messages.Add((TestMessageTypes.Success, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Refunds")));
                else
                    messages.Add((TestMessageTypes.Warning, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NoRefunds")));
            }
        }
        catch (GoCardlessException exception)
        {
            if (exception.IsUnauthorized)
                messages.Add((TestMessageTypes.Error, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.AccessTokenRejected")));
            else if (exception.StatusCode == (int)HttpStatusCode.Forbidden)
                messages.Add((TestMessageTypes.Error, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.TokenForbidden")));
            else
                messages.Add((TestMessageTypes.Error,
                    string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.ErrorEnvironment"),
                        exception.IsTransport || exception.StatusCode == 0 ? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown") : exception.StatusCode.ToString(CultureInfo.InvariantCulture),
                        exception.Describe())));
        }

        if (string.IsNullOrEmpty(GetWebhookSecret(settings, settings.UseSandbox)))
            messages.Add((TestMessageTypes.Warning, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NoSecret")));

        if (_debug)
        {
            var allMessages = string.Join(" | ", messages.Select(m => $"{m.Type}: {m.Message}"));
            await DebugLogAsync($"TestConnection host={host} token={GoCardlessTextHelper.Mask(credentials.AccessToken)} result={allMessages}");
        }

        return messages;
    }
    #endregion

}
