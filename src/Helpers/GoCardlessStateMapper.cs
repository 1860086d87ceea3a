using System;
using System.Linq;
using System.Globalization;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
///     Single source of truth for mapping GoCardless API objects to the plugin's state and
///     nopCommerce's GCT* transaction status, so a given GoCardless status can never be
///     interpreted two different ways.
/// </summary>
public static class GoCardlessStateMapper
{
    /// <summary>
    ///     Maps a GoCardless <b>payment</b> status string to a <see cref="GoCardlessState" />.
    ///     Unrecognised statuses map to <see cref="GoCardlessState.Unknown" />.
    /// </summary>
    public static GoCardlessState MapPaymentStatus(string status)
    {
        switch ((status ?? "").Trim().ToLowerInvariant())
        {
            case "pending_customer_approval":
            case "pending_submission":
            case "submitted":
                return GoCardlessState.InProgress;
            case "confirmed":
                return GoCardlessState.Confirmed;
            case "paid_out":
                return GoCardlessState.PaidOut;
            case "failed":
            case "customer_approval_denied":
                return GoCardlessState.Failed;
            case "cancelled":
                return GoCardlessState.Cancelled;
            case "charged_back":
                return GoCardlessState.ChargedBack;
            default:
                return GoCardlessState.Unknown;
        }
    }

    /// <summary>
    ///     Maps a GoCardless <b>refund</b> status to the refund status stored locally.
    ///     Unrecognised statuses map to null.
    /// </summary>
    public static GoCardlessRefundStatus? MapRefundStatus(string status)
    {
        switch ((status ?? "").Trim().ToLowerInvariant())
        {
            case "created":
            case "pending_submission":
            case "submitted":
                return GoCardlessRefundStatus.Accepted;
            case "paid":
                return GoCardlessRefundStatus.Paid;
            case "cancelled":
            case "bounced":
            case "funds_returned":
                return GoCardlessRefundStatus.Failed;
            default:
                return null;
        }
    }

    /// <summary>
    ///     GCT* transaction status for nopCommerce on a given GoCardless state, or null when
    ///     the state has no transaction status.
    /// </summary>
    public static GoCardlessTransactionStatus? ToTransactionStatus(GoCardlessState state)
    {
        switch (state)
        {
            case GoCardlessState.InProgress:
                return GoCardlessTransactionStatus.PaymentPending;
            case GoCardlessState.Confirmed:
                return GoCardlessTransactionStatus.Confirmed;
            case GoCardlessState.PaidOut:
                return GoCardlessTransactionStatus.PaidOut;
            case GoCardlessState.Failed:
                return GoCardlessTransactionStatus.Failed;
            case GoCardlessState.Cancelled:
                return GoCardlessTransactionStatus.Cancelled;
            case GoCardlessState.ChargedBack:
                return GoCardlessTransactionStatus.ChargedBack;
            default:
                return null;
        }
    }

    /// <summary>
    ///     The single source of truth for which order note a terminal status warrants, so
    ///     webhook branches can't drift apart.
    ///     Returns the note flag name written for the status, or null when the status merits
    ///     no note. Only the legacy `failed → payment_failed` special case consults the
    ///     stored payment status; every other action is derived from the state alone.
    /// </summary>
    public static string GetEventAction(GoCardlessState state, string paymentStatus)
    {
        switch (state)
        {
            case GoCardlessState.Failed:
                return string.Equals(paymentStatus, "failed", StringComparison.OrdinalIgnoreCase)
                    ? GoCardlessDefaults.ActionFailed
                    : "payment_failed";
            case GoCardlessState.Cancelled:  return GoCardlessDefaults.ActionCancelled;
            case GoCardlessState.ChargedBack: return "charged_back";
            default:                         return null;
        }
    }

    /// <summary>
    ///     Builds a state snapshot from a GoCardless payment. Pass already resolved from the
    ///     GoCardless API rather than trusting client-supplied fields, especially for
    ///     fixed-amount and subscription checkouts.
    /// </summary>
    public static GoCardlessPaymentState FromPayment(GoCardlessApiPayment payment)
    {
        if (payment == null)
            return new GoCardlessPaymentState { State = GoCardlessState.Unknown };

        string reference = null;
        payment.Metadata?.TryGetValue(GoCardlessDefaults.MetadataReferenceKey, out reference);

        return new GoCardlessPaymentState
        {
            State = MapPaymentStatus(payment.Status),
            Status = payment.Status?.Trim(),
            PaymentId = payment.Id?.Trim(),
            MandateId = payment.Links?.Mandate?.Trim(),
            AmountMinor = payment.Amount,
            AmountRefundedMinor = payment.AmountRefunded,
            CurrencyCode = GoCardlessCurrencyHelper.Normalize(payment.Currency),
            Scheme = payment.Scheme?.Trim(),
            ChargeDate = ParseDate(payment.ChargeDate),
            Reference = reference?.Trim()
        };
    }

    /// <summary>Parses GoCardless date fields, which may arrive as date or UTC datetime values.</summary>
    public static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        if (DateTime.TryParseExact(value.Trim(), GoCardlessDefaults.InvariantDateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);

        // Fallback: allow full datetime values - still no local-time ambiguity.
        if (DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt2))
            return DateTime.SpecifyKind(dt2, DateTimeKind.Utc);

        return null;
    }
}
