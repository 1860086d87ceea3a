/*
 * Turns the Retry-After header of a GoCardless response into a date for AnswerHttp.RetryAfter,
 * yielding null when the header is missing, blank or not parseable as a date.
 */
using System.Globalization;
using System.Net.Http.Headers;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessApiClient
{
    #region Methods

    /// <summary>
    /// Reads a <c>Retry-After</c> response header as a date, returning null if absent or unparseable.
    /// </summary>
    private static DateTimeOffset? ParseRetryAfter(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Retry-After", out var values))
            return null;

        // Only the first value is read when the header appears more than once.
        var raw = values.FirstOrDefault();

        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // AssumeUniversal makes a date written without an offset count as UTC rather than
        // server-local time.
        if (!DateTimeOffset.TryParse(raw.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            return null;

        return date;
    }

    #endregion

}
