/*
 * Books gateway refunds against the order and fills in failure details on a payment state. Booking
 * reloads the order and caps the refund at the amount still refundable. It then calls the order
 * processing service's offline full or partial refund, or notes why it could not. Failure details
 * come from the triggering event if it matches, then from fields stored on the transaction, then
 * from the newest matching event listed by the API.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Service manager of GoCardlessPayment plugin.
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    #region Methods

    /// <summary>
    /// Book a refund for the order.
    /// </summary>
    /// <param name="order">Order instance.</param>
    /// <param name="row">GoCardlessPayment refund instance.</param>
    /// <param name="transaction">GoCardlessPayment transaction instance.</param>
    /// <param name="completesPayment">Indicates whether the refund should change the payment status to "Refunded".</param>
    public async Task BookRefundAsync(Order order, GoCardlessRefund row, GoCardlessTransaction transaction, bool completesPayment)
    {
        // The order is reloaded so OrderTotal and RefundedAmount are current. Only the passed
        // order's Id is used.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var code = (await GetPrimaryStoreCurrencyAsync())?.CurrencyCode ?? "";

        // The refund's minor-unit amount is converted against the transaction and order before it
        // is compared with the order totals.
        var amount = await ConvertTargetFromMinorUnit(transaction, order, row.AmountMinor);
        var remaining = order.OrderTotal - order.RefundedAmount;

        // For example, with OrderTotal 100, RefundedAmount 80 and a converted refund of 30, the
        // amount is capped to 20.
        if (amount > remaining)
            amount = remaining;

        // When nothing is left to refund, the row is still marked booked, so later runs do not try
        // it again.
        if (amount <= decimal.Zero)
        {
            row.Booked = true;

            row.Message = "Booked with zero amount";

            await SaveOrderNoteAsync(order, $"GoCardless {FormatMinor(row.AmountMinor, row.CurrencyCode)} refund of payment «{transaction.PaymentId}» booked with zero amount");
        }

        else
        {
            var refunded = false;

            // A refund that completes the payment, or covers the rest of the order, books exactly
            // the remaining amount.
            if (completesPayment || amount >= remaining)
            {
                amount = remaining;

                // A full offline refund is used only when nothing was refunded before. For
                // example, with total 100 and 40 already refunded, the remaining 60 is booked as a
                // partial refund.
                if (order.RefundedAmount == decimal.Zero && _orderProcessingService.CanRefundOffline(order))
                {
                    await _orderProcessingService.RefundOfflineAsync(order);

                    refunded = true;
                }

                else if (_orderProcessingService.CanPartiallyRefundOffline(order, amount))
                {
                    await _orderProcessingService.PartiallyRefundOfflineAsync(order, amount);

                    refunded = true;
                }
            }

            else if (_orderProcessingService.CanPartiallyRefundOffline(order, amount))
            {
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, amount);

                refunded = true;
            }

            if (refunded)
            {
                row.Booked = true;

                // AmountPrimary stores the capped amount actually booked, which can be less than
                // the converted refund.
                row.AmountPrimary = amount;

                row.Message = null;

                await SaveOrderNoteAsync(order, $"GoCardless {FormatMinor(row.AmountMinor, row.CurrencyCode)} refund of payment «{transaction.PaymentId}» booked with {amount.ToString("0.00", CultureInfo.InvariantCulture)} {code}.".Trim());
            }

            else
            {
                // When the order state allows neither refund, the row stays unbooked, so a later
                // call can book it.
                var msg = $"GoCardless {FormatMinor(row.AmountMinor, row.CurrencyCode)} refund of payment «{transaction.PaymentId}» requested, current order state: {order.PaymentStatus}.";

                // The new message is compared with the stored one after cutting it to 500
                // characters. An order note is added only when the text changes, so repeated runs
                // do not repeat the note.
                if (!string.Equals(row.Message, Cut(msg, 500), StringComparison.Ordinal))
                {
                    row.Message = Cut(msg, 500);

                    await SaveOrderNoteAsync(order, msg, true);
                }
            }
        }
    }

    /// <summary>
    /// Ensure GoCardlessPayment transaction event details.
    /// </summary>
    /// <param name="credentials">GoCardlessPayment credentials instance.</param>
    /// <param name="state">GoCardlessPayment state instance.</param>
    /// <param name="trigger">GoCardlessPayment API trigger event instance.</param>
    /// <param name="transaction">GoCardlessPayment transaction instance.</param>
    /// <param name="timeoutSeconds">Communication timeout, in seconds.</param>
    public async Task EnsureEventDetailsAsync(GoCardlessCredentials credentials, GoCardlessPaymentState state, GoCardlessApiEvent? trigger, GoCardlessTransaction transaction, int timeoutSeconds)
    {
        // A null action means no event is expected for this state, and the state is left
        // unchanged.
        var action = GoCardlessStateMapper.GetEventAction(state.State, state.Status);

        if (action != null)
        {       
            // The trigger is reused only if it is a payments event for this same payment with the
            // expected action.
            var @event = trigger == null || !string.Equals(trigger.ResourceType, GoCardlessDefaults.ResourceTypePayments, StringComparison.Ordinal) || !string.Equals(trigger.Links?.Payment, state.PaymentId, StringComparison.Ordinal) || !string.Equals(trigger.Action, action, StringComparison.Ordinal)
                ? null : trigger;

            if (@event == null)
            {
                // If the stored payment status matches and a failure cause is already saved, the
                // stored cause and description are reused with no API call. WillAttemptRetry is
                // not set in this branch.
                if (string.Equals(transaction.PaymentStatus, state.Status, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(transaction.FailureCause))
                {
                    state.Cause = transaction.FailureCause;
                    state.Description = transaction.FailureDescription;
                }

                else
                {
                    try
                    {
                        // The newest matching event is chosen by ordinal comparison of CreatedAt
                        // text. A missing CreatedAt sorts as empty. An API failure is only logged
                        // in debug mode, and the state is left as it was.
                        @event = (await _apiClient.ListPaymentEventsAsync(credentials, state.PaymentId,timeoutSeconds))?
                            .Where(e => string.Equals(e.ResourceType, GoCardlessDefaults.ResourceTypePayments, StringComparison.Ordinal) && string.Equals(e.Links?.Payment, state.PaymentId, StringComparison.Ordinal) && string.Equals(e.Action, action, StringComparison.Ordinal))
                            .OrderByDescending(e => e.CreatedAt ?? "", StringComparer.Ordinal).FirstOrDefault();
                    }

                    catch (GoCardlessException x)
                    {
                        if (_showDebugInfo)
                            await LogDebugAsync("Failed to get payment events of " + state.PaymentId + ": " + x.Describe());
                    }
                }
            }

            // Event details overwrite cause, description and retry flag. A missing
            // WillAttemptRetry becomes false.
            if (@event?.Details != null)
            {
                state.Cause = @event.Details.Cause?.Trim();
                state.Description = @event.Details.Description?.Trim();
                state.WillAttemptRetry = @event.Details.WillAttemptRetry ?? false;
            }
        }
    }

    #endregion
}
