/*
 * Carries out nopCommerce order actions for GoCardless: refunding an order's payment, cancelling
 * its open transactions, and testing a candidate configuration. RefundAsync inserts a booked
 * refund row before calling the API, so the row id can feed the idempotency key. It then marks the
 * row failed, or leaves it requested and unbooked, according to the kind of error.
 * CancelOpenPaymentsAsync reconciles each open transaction first, then runs
 * CancelOpenTransactionAsync under the transaction lock, and a failure on one transaction does not
 * stop the rest. TestConnectionAsync gathers typed messages from the creditor lookup and the
 * webhook secret check without changing any settings. The static helpers compare orders with
 * transaction references and copy transaction identifiers onto an order.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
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
    /// Message types of the connection test, as the configuration page shows them
    /// </summary>
    private static class TestMessageTypes
    {
        /// <summary>
        /// These strings are the Type half of each tuple that TestConnectionAsync returns.
        /// </summary>
        public const string Success = "Success";
        public const string Info = "Info";
        public const string Warning = "Warning";
        public const string Error = "Error";
    }

    /// <summary>
    /// Gets whether the payment status means the order was already authorized, paid or refunded.
    /// </summary>
    private static bool IsProcessedPaymentStatus(PaymentStatus paymentStatus)
    {
        // Authorized, Paid, PartiallyRefunded and Refunded count as processed; every other status,
        // such as Pending or Voided, does not.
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
        // Only the order's value is trimmed before the ordinal, case-sensitive comparison, so the
        // reference must be passed exactly as stored. An order whose id is null never matches.
        return string.Equals(order.AuthorizationTransactionId?.Trim(), reference, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gets whether the order was processed under another authorization reference.
    /// </summary>
    private static bool IsProcessedByAnotherReference(Order order, string reference)
    {
        // The order must not be null here; unlike IsProcessedByReference, this helper does not
        // check for null. An order that is processed but has a blank authorization id does not
        // count as processed under another reference.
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

    /// <summary>
    /// Turns a null exception into an empty string, so it can be placed straight into a message.
    /// </summary>
    private static string DescribeException(GoCardlessException exception)
    {
        return exception?.Describe() ?? "";
    }

    /// <summary>
    /// Joins the provider's cause and description, or returns null when both are empty.
    /// </summary>
    private static string DescribeProviderState(GoCardlessPaymentState state)
    {
        // Joining with a space and trimming makes a lone cause or description come back without
        // stray spaces. For example, cause "x" with a null description gives "x", and two empty
        // values give null.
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
        // The checks run in order, so a deleted order reports "not found" before its payment
        // method or status is considered.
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
        // The reference and the result label are always overwritten. The billing request id and
        // payment id replace the order's values only when present, so blanks never erase earlier
        // identifiers.
        order.AuthorizationTransactionId = transaction.Reference;
        if (!string.IsNullOrWhiteSpace(transaction.BillingRequestId))
            order.AuthorizationTransactionCode = transaction.BillingRequestId;

        order.AuthorizationTransactionResult = "GoCardless";
        if (!string.IsNullOrWhiteSpace(transaction.PaymentId))
            order.CaptureTransactionId = transaction.PaymentId;

        // The payment status is copied even when it is blank, cut to 400 characters.
        order.CaptureTransactionResult = Cut(transaction.PaymentStatus, 400);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Refunds the provider payment of an order.
    /// </summary>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        // The request object is required; a missing order or a missing original transaction is
        // reported below as a NopException with a localized message.
        if (refundPaymentRequest == null)
            throw new ArgumentNullException(nameof(refundPaymentRequest));

        #region Load original transaction & order

        var order = refundPaymentRequest.Order ?? throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Refund.OrderNotSet"));
        var original = await GetOrderTransactionAsync(order)
            ?? throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Refund.OriginalTransactionNotFound"));

        #endregion

        #region Build the provider request from operation state

        var settings = await LoadSettingsAsync(original.StoreId);
        var credentials = GetCredentials(settings, original.IsTest);

        // The amount is taken as positive, then converted into the payment currency's minor units
        // from the original transaction.
        var amount = Math.Abs(refundPaymentRequest.AmountToRefund);
        var amountMinor = await ConvertTargetToMinorUnit(original, order, amount);
        // the refund that completes the order's total takes no more than is left of the payment, as each refund is converted and rounded on its own
        if (order.RefundedAmount + amount >= order.OrderTotal)
            amountMinor = Math.Min(amountMinor, original.AmountMinor - (await _transactionService.GetRefundsByTransactionIdAsync(original.Id)).Where(r => r.IsCounted).Sum(r => r.AmountMinor));
        var currencyIsoCode = original.CurrencyCode;

        // nopCommerce books the refunded amount itself when this call succeeds, so the row is booked from the start
        var row = new GoCardlessRefund
        {
            TransactionId = original.Id,
            OrderId = order.Id,
            AmountMinor = amountMinor,
            CurrencyCode = currencyIsoCode,
            IsPartial = refundPaymentRequest.IsPartialRefund,
            IsExternal = false,
            Booked = true,
            AmountPrimary = amount,
            Status = GoCardlessRefundStatus.Requested,
            ProcessStatus = GoCardlessProcessStatus.CreateRequested
        };
        // The row is inserted first because the idempotency key is built from its database id. The
        // key is then saved before the API call, so a retried request reuses the same key.
        await _transactionService.InsertRefundAsync(row);
        row.IdempotencyKey = GoCardlessReference.RefundKey(original.Reference, row.Id);
        await _transactionService.UpdateRefundAsync(row);

        // The total is read after the new row was inserted and is sent as the confirmation of the
        // payment's total refunded amount.
        var countedMinor = (await _transactionService.GetRefundsByTransactionIdAsync(original.Id)).Where(r => r.IsCounted).Sum(r => r.AmountMinor);
        GoCardlessApiRefund apiRefund;
        try
        {
            apiRefund = await _apiClient.CreateRefundAsync(credentials, new GoCardlessApiRefundCreate
            {
                Amount = amountMinor,
                TotalAmountConfirmation = countedMinor,
                Metadata = new Dictionary<string, string> { ["refund_row_id"] = row.Id.ToString(CultureInfo.InvariantCulture) },
                Links = new GoCardlessApiRefundLinks { Payment = original.PaymentId }
            }, row.IdempotencyKey, GoCardlessDefaults.CreateTimeoutSeconds);
        }
        catch (GoCardlessException exception)
        {
            #region HTTP 403 — scheme doesn't support refunds

            if (exception.IsForbidden)
            {
                // When the API forbids the refund, the refund is refused without throwing: the row
                // is marked failed, the reason goes into an error note, and nopCommerce receives
                // it as a result error.
                var capabilityNote = await GetRefundFailureMessageAsync(exception, original.PaymentStatus, currencyIsoCode);

                row.Status = GoCardlessRefundStatus.Failed;
                row.Message = Cut(capabilityNote, 500);
                await _transactionService.UpdateRefundAsync(row);

                await SaveOrderNoteAsync(order, capabilityNote, error: true, displayToCustomer: false);

                return new RefundPaymentResult { Errors = new List<string> { capabilityNote } };
            }

            #endregion

            #region Other GoCardless errors → rethrow with code

            // A refused request failed; after a transport, server or rate-limit error the refund may exist, so it stays requested and unbooked until the refund check finds it
            if (exception.IsTransport || exception.IsServerError || exception.IsRateLimited || exception.StatusCode == 0)
                row.Booked = false;
            else
            {
                // A refused request, such as a validation error, marks the row failed and keeps
                // the message. Either way the row is saved before rethrowing.
                row.Status = GoCardlessRefundStatus.Failed;
                row.Message = Cut(exception.Describe(), 500);
            }
            await _transactionService.UpdateRefundAsync(row);

            // The localized format receives the HTTP status code, and the provider's description
            // is appended; the original exception is kept as the inner exception.
            throw new NopException(string.Format(await _localizationService.GetResourceAsync("Payment.Refund.Failed"), exception.StatusCode) + ": " + exception.Describe(), exception);
            #endregion
        }

        #endregion

        #region Record the refund

        row.RefundId = Cut(apiRefund.Id, 40);
        row.GcStatus = Cut(apiRefund.Status, 30);
        // When the provider status does not map to a known refund status, the refund is treated as
        // Accepted.
        row.Status = GoCardlessStateMapper.MapRefundStatus(apiRefund.Status) ?? GoCardlessRefundStatus.Accepted;
        row.ProcessStatus = GoCardlessProcessStatus.Idle;
        await _transactionService.UpdateRefundAsync(row);

        // The transaction's refunded total is recomputed from all counted refund rows rather than
        // incremented, so it stays consistent with the rows.
        original.RefundedMinor = (await _transactionService.GetRefundsByTransactionIdAsync(original.Id)).Where(r => r.IsCounted).Sum(r => r.AmountMinor);
        await UpdateTransactionAsync(original, DateTime.UtcNow);
        await SaveOrderNoteAsync(order, $"GoCardless refund {row.RefundId} of {FormatMinor(amountMinor, currencyIsoCode)} requested for payment {original.PaymentId}, reference {original.Reference}.");

        // A refund that brings the refunded total to the order total reaches Refunded; otherwise the order stays PartiallyRefunded.
        var paymentStatus = order.RefundedAmount + refundPaymentRequest.AmountToRefund >= order.OrderTotal
                ? PaymentStatus.Refunded
                : PaymentStatus.PartiallyRefunded;

        #endregion

        // No error list is set here, so nopCommerce treats the refund as successful and books the
        // amount itself.
        return new RefundPaymentResult { NewPaymentStatus = paymentStatus };
    }

    /// <summary>
    /// Cancels every still-open transaction tied to the given order and records the outcome as a
    /// plugin order note (continue-on-error so one failure does not block the others).
    /// </summary>
    public virtual async Task CancelOpenPaymentsAsync(Order order)
    {
        // Transactions already final when the list is loaded are skipped. The others are handled
        // one at a time, in the order the service returns them.
        ArgumentNullException.ThrowIfNull(order);

        var transactions = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
        var open = transactions.Where(t => !t.IsFinal).ToList();

        foreach (var row in open)
        {
            try
            {
                // The first pass reconciles the transaction with the provider, using the query
                // timeout, no event data and a 2000 ms lock wait, so cancellation starts from the
                // latest known state.
                await ProcessTransactionAsync(row, "CancelOrder", GoCardlessDefaults.QueryTimeoutSeconds, null, 2000);

                // Cancellation targets the transaction state reconciled above, not the pre-refresh snapshot.
                var transaction = await _transactionService.GetTransactionByIdAsync(row.Id);
                if (transaction == null || transaction.IsFinal)
                    continue;

                // CancelOpenTransactionAsync runs inside ProcessTransactionAsync with the same
                // 2000 ms lock wait and reloads the transaction by id itself.
                var outcome = await ProcessTransactionAsync(transaction,
                    "CancelOrder", 2000,
                    () => CancelOpenTransactionAsync(transaction.Id));
                // A transaction still locked by another reconciliation is not cancelled now; an
                // error note is added instead.
                if (outcome.Busy)
                    await SaveOrderNoteAsync(order,
                        await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.AlreadyInProgress")
                            + transaction.Reference + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Void.SinceNoPayment"),
                        error: true, displayToCustomer: false);
            }
            catch (Exception exception)
            {
                // Any exception for one transaction is logged and noted on the order, and the loop
                // moves on to the next transaction.
                await _logger.ErrorAsync(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.ErrorLog") + row.Reference + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Log.OrderId") + order.Id + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Log.Exception") + exception.Message, exception);
                await SaveOrderNoteAsync(order,
                    await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.AlreadyInProgress") + row.Reference + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Cancel.ErrorPrefix") + exception.Message + await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Log.OrderStatusMismatch"),
                    error: false, displayToCustomer: false);
            }
        }
    }

    /// <summary>
    /// Tests whether the provider accepts a candidate configuration without saving or replacing it.
    /// </summary>
    public virtual async Task<IList<(string Type, string Message)>> TestConnectionAsync(GoCardlessPaymentSettings settings)
    {
        var messages = new List<(string Type, string Message)>();

        // A missing or incomplete configuration returns a single error message before any network
        // call is made.
        if (settings == null || !IsConfigured(settings))
        {
            messages.Add((TestMessageTypes.Error, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NotEnough")));
            return messages;
        }

        // UseSandbox picks the test or live credentials of the candidate settings. Their host
        // appears in the success message and the debug log.
        var credentials = GetCredentials(settings, settings.UseSandbox);
        var host = new Uri(credentials.BaseUrl).Host;

        try
        {
            var creditors = await _apiClient.ListCreditorsAsync(credentials, GoCardlessDefaults.QueryTimeoutSeconds);
            // Only the first non-null creditor the API returns is inspected. An empty or null list
            // produces the NoCreditor error.
            var creditor = creditors?.FirstOrDefault(c => c != null);

            if (creditor == null)
                messages.Add((TestMessageTypes.Error, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NoCreditor")));
            else
            {
                messages.Add((TestMessageTypes.Success,
                    string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Reached"),
                        host, creditor.Name ?? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown"), creditor.Id ?? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown"))));

                // Non-terminal verification states keep the card in pending mode but remain connected.
                if (!string.Equals(creditor.VerificationStatus, GoCardlessDefaults.CreditorVerificationSuccessful, StringComparison.OrdinalIgnoreCase))
                    messages.Add((TestMessageTypes.Warning,
                        string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Verification"), string.IsNullOrWhiteSpace(creditor.VerificationStatus) ? await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.Unknown") : creditor.VerificationStatus)));

                // Keeps only active scheme identifiers that have a scheme, written as
                // scheme/currency when a currency is given (for example "bacs/GBP"), without
                // case-insensitive duplicates.
                var schemes = (creditor.SchemeIdentifiers ?? new())
                    .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Scheme)
                        && string.Equals(s.Status, GoCardlessDefaults.SchemeIdentifierActive, StringComparison.OrdinalIgnoreCase))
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
            // 401 and 403 get their own messages. Any other failure shows its status code, or
            // "Unknown" for a transport failure or a zero status.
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

        // The webhook secret is checked even when the API call failed, so a missing secret is
        // always reported.
        if (string.IsNullOrEmpty(GetWebhookSecret(settings, settings.UseSandbox)))
            messages.Add((TestMessageTypes.Warning, await _localizationService.GetResourceAsync("Plugins.MelveVo.GoCardless.Test.NoSecret")));

        if (_showDebugInfo)
        {
            var allMessages = string.Join(" | ", messages.Select(m => $"{m.Type}: {m.Message}"));
            // The access token is masked before it is written to the debug log.
            await LogDebugAsync($"TestConnection host={host} token={GoCardlessTextHelper.Mask(credentials.AccessToken)} result={allMessages}");
        }

        return messages;
    }
    #endregion

}
