/*
 * Turns a GoCardless refund error into a localised message for the admin. The error's reasons and
 * fields are tested in a fixed order, and the first match picks the resource text, with the error
 * description appended to it or formatted into it.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    private async Task<string> GetRefundFailureMessageAsync(GoCardlessException exc, string paymentStatus, string currencyCode)
    {
        var description = exc.Describe();

        // The payment's status is formatted into the resource first, and the description follows
        // after a space.
        if (exc.HasReason(GoCardlessDefaults.ReasonRefundPaymentInvalidState))
            return $"{string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.PaymentCreationFailed"), paymentStatus)} {description}";

        // This runs before the forbidden and reason tests, so an error naming the amount field
        // gets the amount text even when it also carries one of the later reasons.
        if (exc.Mentions(GoCardlessDefaults.FieldAmount))
            return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.AmountValidation"), description);

        if (exc.IsForbidden)
            return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.Forbidden"), description);

        if (exc.HasReason(GoCardlessDefaults.ReasonTotalAmountConfirmationInvalid))
            return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.ConflictCode"), description);

        if (exc.HasReason(GoCardlessDefaults.ReasonAvailableRefundAmountInsufficient))
        {
            // The available amount comes from the error metadata as minor units. A parsable value
            // such as "2500" goes through FormatMinor with the refund currency; otherwise the raw
            // text or "n/a" is shown.
            var availableAmount = exc.GetMetadata(GoCardlessDefaults.ReasonAvailableRefundAmountInsufficient, GoCardlessDefaults.MetadataAvailableRefundAmount);
            var availableAmountText = long.TryParse(availableAmount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var availableAmountMinor)
                ? FormatMinor(availableAmountMinor, currencyCode)
                : availableAmount ?? "n/a";

            return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.LowValue"), availableAmountText, description);
        }

        if (exc.HasReason(GoCardlessDefaults.ReasonNumberOfRefundsExceeded))
            return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.AmountUnavailable"), description);

        // Errors that match none of the checks above get the generic text with their description.
        return string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.GoCardless.DefaultError"), description);
    }
}
