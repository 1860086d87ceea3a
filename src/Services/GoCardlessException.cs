/*
 * An exception that carries either a plain message, a wrapped transport failure, or a structured
 * GoCardless API error with status code, error type, per-item errors and request id.
 * Classification properties such as IsForbidden or IsValidation combine the HTTP status with the
 * type string and the reasons of the error items, comparing trimmed text case-insensitively.
 * Helper methods search the items for reasons, pointers, text and metadata, and Describe builds
 * one readable line from all of these parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services
{
    public class GoCardlessException : Exception
    {
        public GoCardlessException(string message)
            : base(message)
        {
            Errors = new List<GoCardlessApiErrorItem>();
        }

        public GoCardlessException(string message, Exception innerException)
            : base(message, innerException)
        {
            Errors = new List<GoCardlessApiErrorItem>();
            // Only this wrapping constructor flags a transport failure; StatusCode stays 0, so
            // every status-based check below is false.
            IsTransport = true;
        }

        public GoCardlessException(int statusCode, string? type, string message, IList<GoCardlessApiErrorItem>? errors = null, string? requestId = null)
            : base(message)
        {
            StatusCode = statusCode;
            Type = type;
            Errors = errors ?? new List<GoCardlessApiErrorItem>();
            RequestId = requestId;
        }

        public int StatusCode { get; }
        public string Type { get; }
        public IList<GoCardlessApiErrorItem> Errors { get; }
        public string RequestId { get; set; }

        public bool IsTransport { get; set; }

        public bool IsUnauthorized => StatusCode == 401;

        public bool IsForbidden
        {
            // Any of these three reasons counts as forbidden even when the status is not 403.
            get => StatusCode == 403
                || HasReason("access_token_environment_mismatch")
                || HasReason("access_token_account_mismatch")
                || HasReason("not_authorised");
        }

        public bool IsValidation => StatusCode == 422 || IsType("validation_failed");
        public bool IsInvalidState => IsType(GoCardlessDefaults.ErrorTypeInvalidState);

        public bool IsNotFound => StatusCode == 404;

        public bool IsRateLimited => StatusCode == 429;

        public bool IsServerError => StatusCode >= 500;

        public bool IsIdempotentConflict => HasReason("idempotent_creation_conflict");

        public string ConflictingResourceId
        {
            get
            {
                foreach (var err in Errors)
                {
                    // Returns the first non-blank conflicting_resource_id link across the items,
                    // trimmed, or null when no item has one.
                    if (err?.Links != null && err.Links.TryGetValue("conflicting_resource_id", out var id) && !string.IsNullOrWhiteSpace(id))
                        return id.Trim();
                }

                return null;
            }
        }

        public bool IsType(string type) => !string.IsNullOrWhiteSpace(Type) && Type.Trim().Equals(type, StringComparison.OrdinalIgnoreCase);

        public bool HasReason(string reason)
        {
            return Errors.Any(e => !string.IsNullOrWhiteSpace(e?.Reason) && e.Reason.Trim().Equals(reason, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasPointer(string text)
        {
            // Substring match against either the request pointer or the field, with null items and
            // values treated as empty; an empty text matches as soon as any item exists.
            return Errors.Any(e => (e?.RequestPointer ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   (e?.Field ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public bool Mentions(string text)
        {
            return (Message ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   Errors.Any(e => (e?.Reason ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   (e?.Message ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public string GetMetadata(string reason, string key)
        {
            // Only the first item whose reason matches is consulted; the result is null when no
            // item matches or that item has no metadata.
            var err = Errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e?.Reason) && e.Reason.Trim().Equals(reason, StringComparison.OrdinalIgnoreCase));
            var token = err?.Metadata?[key];
            return token?.ToString();
        }

        public string Describe()
        {
            // A transport error or a zero status uses the message alone; otherwise a status of 422
            // with type validation_failed and message Invalid gives "422 validation_failed -
            // Invalid".
            var summary = IsTransport || StatusCode == 0
                ? Message
                : $"{StatusCode}{(string.IsNullOrWhiteSpace(Type) ? "" : " " + Type.Trim())} - {Message}";

            var detail = Errors
                .Where(e => e != null)
                .Select(e =>
                {
                    // The label prefers the field and falls back to the reason, so field amount
                    // with message "must be positive" gives "amount: must be positive", and items
                    // with neither label nor message are dropped.
                    var field = !string.IsNullOrWhiteSpace(e.Field) ? e.Field.Trim() : (e.Reason ?? "").Trim();
                    var msg = (e.Message ?? "").Trim();
                    return field.Length == 0 ? msg : (msg.Length == 0 ? field : $"{field}: {msg}");
                })
                .Where(s => s.Length > 0)
                .ToList();

            if (detail.Any())
                summary += " (" + string.Join("; ", detail) + ")";

            // The request id is appended last, after any item details in parentheses.
            if (!string.IsNullOrWhiteSpace(RequestId))
                summary += " [request " + RequestId.Trim() + "]";

            return summary;
        }
    }
}
