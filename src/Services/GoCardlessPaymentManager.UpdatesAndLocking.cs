/*
 * Saves transaction and order updates and serialises work per order. ProcessTransactionAsync takes
 * an in-process order lock and then a distributed lock keyed by the order GUID before it runs a
 * callback. ProcessRefundsAsync fetches refunds from GoCardless and hands them to that locked
 * path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Public methods

    /// <inheritdoc />
    public async Task UpdateTransactionAsync(GoCardlessTransaction transaction, DateTime nowUtc)
    {
        transaction.UpdatedOnUtc = nowUtc;
        await _transactionService.UpdateTransactionAsync(transaction);
    }

    /// <inheritdoc />
    public async Task EnsureMerchantReferenceAsync(Order order, GoCardlessTransaction transaction)
    {
        if (order is null || transaction is null)
            return;

        // Reloads the order so the custom values are merged into what is stored now rather than
        // into the caller's copy.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order is null)
            return;

        var token = await GetPaymentMethodLabelAsync(transaction, order.CustomerLanguageId);
        if (string.IsNullOrWhiteSpace(token))
            return;

        var values = new CustomValues();
        values.FillByXml(order.CustomValuesXml, false);

        // The entry name is the resource in the customer's language, with a fixed default used
        // when it is blank.
        var tokenName = await _localizationService.GetResourceAsync(GoCardlessDefaults.MerchantReferenceTokenResource,
            order.CustomerLanguageId, true, string.Empty, false);

        if (string.IsNullOrWhiteSpace(tokenName))
            tokenName = GoCardlessDefaults.MerchantReferenceTokenFallback;

        // Returns without saving when the entry already holds this exact label. Otherwise the old
        // entry is removed and re-added with the label, displayed in the payment section.
        if (values.TryGetValue(tokenName, out var current) && string.Equals(current.Value, token, StringComparison.Ordinal))
            return;

        values.Remove(tokenName);
        values.Add(new CustomValue(tokenName, token, CustomValueDisplayLocation.Payment, true, null));
        order.CustomValuesXml = values.SerializeToXml();

        await _orderService.UpdateOrderAsync(order);
    }

    #endregion

    #region Private methods

    private async Task<GoCardlessProcessOutcome> ProcessTransactionAsync(GoCardlessTransaction transaction, string source,
        int lockWaitMs, Func<Task<GoCardlessProcessOutcome>> action)
    {
        ArgumentNullException.ThrowIfNull(transaction, nameof(transaction));

        // The order lock is taken first and held for the whole method. If it is not entered within
        // lockWaitMs, the transaction is reported busy and the distributed lock is never
        // requested.
        using var orderLock = await GoCardlessOrderLock.LockAsync(transaction.OrderGuid, lockWaitMs);

        //if we cannot acquire the order lock, report the transaction as busy
        if (!orderLock.Entered)
            return await BusyReturnAsync(source, transaction);

        GoCardlessProcessOutcome outcome = null;
        Exception error = null;

        var acquired = await _locker.PerformActionWithLockAsync(
            string.Format(GoCardlessDefaults.ProcessLockKey, transaction.OrderGuid),
            TimeSpan.FromSeconds(GoCardlessDefaults.ProcessLockSeconds),
            async () =>
            {
                // The callback's exception is caught inside the locker and rethrown after the
                // locker call returns, keeping its original stack trace.
                try { outcome = await action(); }
                catch (Exception exception) { error = exception; }
            });

        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();

        if (!acquired)
            return await BusyReturnAsync(source, transaction);

        // A callback that returns null yields an outcome holding the transaction passed in.
        return outcome ?? new GoCardlessProcessOutcome
        {
            Transaction = transaction
        };
    }

    private async Task<GoCardlessProcessOutcome> ProcessRefundsAsync(GoCardlessTransaction transaction, string source,
        GoCardlessCredentials credentials, int timeoutSeconds, int lockWaitMs)
    {
        var outcome = new GoCardlessProcessOutcome
        {
            Transaction = transaction
        };

        // Without a payment id there is nothing to list, so the empty outcome is returned.
        if (string.IsNullOrWhiteSpace(transaction.PaymentId))
            return outcome;

        IList<GoCardlessApiRefund> refunds;
        try
        {
            // The refund list is fetched before any lock is taken, and a failure is recorded on
            // the outcome instead of being thrown.
            refunds = await _apiClient.ListRefundsAsync(credentials, transaction.PaymentId, timeoutSeconds);
        }
        catch (GoCardlessException exception)
        {
            if (_showDebugInfo)
                await LogDebugAsync(string.Concat("Payment ", transaction.PaymentId,
                    " was not found in GoCardless. Mapped subscription skipped its state check. ", exception.Describe()));

            return WithQueryFailure(outcome, exception);
        }

        // Passes complete as true, so ProcessWebhookRefundsAsync marks counted rows that are
        // absent from this list as failed.
        return await ProcessTransactionAsync(transaction, source, lockWaitMs,
            () => ProcessWebhookRefundsAsync(transaction.Id, refunds, true, source));
    }

    #endregion
}
