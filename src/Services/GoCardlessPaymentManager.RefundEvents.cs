using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Represents GoCardless payment manager implementation
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
	/// <summary>
	/// Processes a refund webhook event, confirming the refund with GoCardless before applying it under the transaction lock
	/// The outcome comprises the webhook processing result, a log message and whether the result suggests a possible retry
	/// </summary>
	async Task<(GoCardlessEventResult Result, string Message, bool Retry)> ProcessRefundEventAsync(GoCardlessEvent newest, string what, IList<int> storeIds, string refundId, int timeoutSeconds, int lockWaitMs)
	{
		//re-find the refund so its own store's credentials can be used
		var refund = await _transactionService.GetRefundByRefundIdAsync(refundId);
		var transaction = refund != null ? await _transactionService.GetTransactionByIdAsync(refund.TransactionId) : null;

		//the credentials for the store that created the refund, test/live matches the event
		GoCardlessCredentials credentials;

		if (transaction != null)
		{
			if (transaction.IsTest != newest.IsTest)
				return (GoCardlessEventResult.Ignored, $"{what} (transaction {transaction.Reference} is for a different environment)", false);

			var settings = await LoadSettingsAsync(transaction.StoreId);
			credentials = GetCredentials(settings, transaction.IsTest);
		}
		else
		{
			//refund not recognised yet, match credentials by environment
			credentials = await GetCredentialsAsync(newest.IsTest, storeIds);
		}

		if (credentials == null || !credentials.IsComplete)
			return (GoCardlessEventResult.Ignored, $"{what} (no credentials configured for the {(newest.IsTest ? "sandbox" : "live")} environment)", false);

		//confirm the refund is genuine and capture its details
		GoCardlessApiRefund details;

		try
		{
			details = await _apiClient.GetRefundAsync(credentials, refundId, timeoutSeconds);
		}
		catch (GoCardlessException gex) when (gex.IsNotFound || gex.IsForbidden)
		{
			//GoCardless does not recognise this resource, log and discard rather than retrying
			return (GoCardlessEventResult.Ignored, $"{what} (refund rejected by GoCardless: {gex.Describe()})", false);
		}
		catch (GoCardlessException gex)
		{
			//temporary problem (authentication/rate limit/server), defer and retry via GoCardless's webhook retry
			return (GoCardlessEventResult.Deferred, $"{what} (refund lookup failed, {gex.Describe()}", gex.IsRateLimited);
		}

		//the refund is not recorded yet, locate the transaction by the payment it refunds
		if (transaction == null)
		{
			var paymentId = details?.Links?.Payment;

			transaction = string.IsNullOrWhiteSpace(paymentId)
				? null
				: await _transactionService.GetTransactionByPaymentIdAsync(paymentId);

			if (transaction == null)
				return (GoCardlessEventResult.Ignored, $"{what} (cannot be located)", false);

			//a recovered transaction may belong to the other environment
			if (transaction.IsTest != newest.IsTest)
				return (GoCardlessEventResult.Ignored, $"{what} (transaction {transaction.Reference} is for a different environment)", false);
		}

		//process the refund while holding the transaction lock
		var outcome = await ProcessTransactionAsync(transaction, "event processing", lockWaitMs, () => ProcessWebhookRefundsAsync(transaction.Id, new[] { details }, false, "event processing"));

		return GetEventGroupResult(outcome, what);
	}

	/// <summary>
	/// Writes a message to the debug log when debug logging is enabled
	/// </summary>
	async Task LogDebugAsync(string message)
	{
		if (!_showDebugInfo || _zendatraLogger == null)
			return;

		await _zendatraLogger.LogMessageAsync(message);
	}

	/// <summary>
	/// Logs a warning for a currency code, once per currency code
	/// </summary>
	async Task WarnCurrencyOnceAsync(string currencyCode)
	{
		if (string.IsNullOrWhiteSpace(currencyCode) || !_warnedCurrencies.TryAdd(currencyCode.Trim(), true))
			return;

		await _logger.WarningAsync("" + currencyCode + "");
	}

	/// <summary>
	/// Generates a payment reference for the order, trying a few times to find one that is not in use yet
	/// </summary>
	async Task<string> GenerateReferenceAsync(GoCardlessPaymentSettings settings, Order order)
	{
		var prefix = GoCardlessTextHelper.GetPrefix(settings.TransactionPrefix);
		var orderToken = GetOrderNumber(order);
		string reference = null;

		for (var attempt = 0; attempt < 5; attempt++)
		{
			reference = GoCardlessReference.New(prefix, orderToken);

			if (!await _transactionService.ReferenceExistsAsync(reference))
				return reference;
		}

		return reference;
	}

	/// <summary>
	/// Stores the note against the transaction and adds it to the order, unless the note is unchanged
	/// </summary>
	async Task SetTransactionNoteAsync(GoCardlessTransaction transaction, Order order, string note)
	{
		var trimmed = Cut(note, 1000);

		if (string.Equals(transaction.Note, trimmed, StringComparison.Ordinal))
			return;

		transaction.Note = trimmed;
		await AddOrderNoteAsync(order, note);
	}

	/// <summary>
	/// Adds a note to the order, logging an error when there is no order
	/// </summary>
	async Task AddOrderNoteAsync(Order order, string note)
	{
		if (order == null)
		{
			await _logger.ErrorAsync("" + note);
			return;
		}

		await SaveOrderNoteAsync(order, note, true, false);
	}
}
