using System.Collections.Concurrent;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Logging;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    /// <summary>
    /// Processes the newest row of a group and stamps every row of the group
    /// with the outcome.
    /// </summary>
    public virtual async Task<(GoCardlessEventResult Result, bool IsRateLimited)> ProcessEventGroupAsync( IList<GoCardlessEvent> rows,  IList<int> storeIds,  bool inline)
    {
        if (rows == null || !rows.Any())
            return (GoCardlessEventResult.Ignored, false);

        var newest = rows.OrderBy(r => r.Id).Last();

        // The webhook path bounds both the API call and the lock wait far tighter
        // than the dispatcher, which keeps the generous defaults.
        var timeoutSeconds = inline
            ? GoCardlessDefaults.WebhookQueryTimeoutSeconds
            : GoCardlessDefaults.TaskEventTimeoutSeconds;
        var lockWaitMs = inline
            ? 2000
            : 30000;

        var rateLimited = false;
        GoCardlessEventResult result;
        string message;

        try
        {
            (result, message, rateLimited) =
                await ProcessEventAsync(newest, storeIds, timeoutSeconds, lockWaitMs);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync(
                $"GoCardless error [{newest.EventId}]: {newest.ResourceType} {newest.Action} {newest.ResourceId} -> {exc.Message}",
                exc);
            result = GoCardlessEventResult.Deferred;
            message = exc.Message;
        }

        // Stamp every row of the group with the outcome.
        var utcNow = DateTime.UtcNow;
        foreach (var row in rows)
        {
            row.Message = Cut(message, 1000);

            if (result == GoCardlessEventResult.Deferred)
            {
                // Exhausted its attempts - stop retrying it.
                row.AttemptCount++;

                if (row.AttemptCount >= GoCardlessDefaults.EventMaxAttempts)
                {
                    row.Result = GoCardlessEventResult.Failed;
                    row.NextAttemptOnUtc = null;
                    row.ProcessedOnUtc = utcNow;
                    await _transactionService.UpdateEventAsync(row);
                    continue;
                }

                // Back off before the next attempt, as configured in EventRetryMinutes.
                var retryMinutes = GoCardlessDefaults.EventRetryMinutes;
                var minutes = retryMinutes[Math.Min(row.AttemptCount, retryMinutes.Count) - 1];

                row.Result = GoCardlessEventResult.Deferred;
                row.NextAttemptOnUtc = utcNow.AddMinutes(minutes);
            }
            else
            {
                row.Result = result;
                row.NextAttemptOnUtc = null;
                row.ProcessedOnUtc = utcNow;
            }

            await _transactionService.UpdateEventAsync(row);
        }

        if (_showDebugInfo)
            await LogDebugAsync(
                $"GoCardless [{string.Join(", ", rows.Select(r => r.EventId))}]: {newest.ResourceType} {newest.ResourceId}, {(newest.IsTest ? "TEST" : "LIVE")} -> {result}; {message}");

        return (result, rateLimited);
    }

    static readonly ConcurrentDictionary<string, bool> _warnedCurrencies = new(StringComparer.OrdinalIgnoreCase);
}
