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
    private async Task<string> HandleFailurePaymentAsync(GoCardlessException exc, string paymentStatus, string currencyCode)
    {
        var description = exc.Describe();

        if (exc.HasReason(GoCardlessCodes.PaymentCreationFailed))
            return $"{string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.PaymentCreationFailed"), paymentStatus)} {description}";

        if (exc.Mentions(GoCardlessFields.Amount))
            return string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.AmountValidation"), description);

        if (exc.IsForbidden)
            return string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.Forbidden"), description);

        if (exc.HasReason(GoCardlessCodes.Conflict))
            return string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.ConflictCode"), description);

        if (exc.HasReason(GoCardlessCodes.LowValue))
        {
            var minimumAmount = exc.GetMetadata(GoCardlessCodes.LowValue, GoCardlessFields.MinimumAmount);
            var lowValueMessage = long.TryParse(minimumAmount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minimumAmountValue)
                ? FormatAmount(minimumAmountValue, currencyCode)
                : minimumAmount ?? "n/a";

            return string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.LowValue"), lowValueMessage, description);
        }

        if (exc.HasReason(GoCardlessCodes.Unavailable))
            return string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.AmountUnavailable"), description);

        return string.Format(await LocalizeAsync("Plugins.Payments.GoCardless.DefaultError"), description);
    }
}
