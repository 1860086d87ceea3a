/*
 * Entity row for one webhook event. EventId is unique in its table through the schema migration's
 * index, and Result is a typed view over the stored int ResultId.
 */
namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// One received GoCardless webhook event, stored until it is processed
/// </summary>
public class GoCardlessEvent : BaseEntity
{
    public string EventId { get; set; }

    public string? ResourceType { get; set; }

    public string? Action { get; set; }

    public string? ResourceId { get; set; }

    public string? Cause { get; set; }

    public bool IsTest { get; set; }

    public int ResultId { get; set; }

    public int AttemptCount { get; set; }

    public string? Body { get; set; }

    public string? Message { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime? ProcessedOnUtc { get; set; }

    public GoCardlessEventResult Result
    {
        // The cast does not check the value: an int with no member, e.g. 5, comes back as an
        // unnamed GoCardlessEventResult instead of failing.
        get => (GoCardlessEventResult)ResultId;
        set => ResultId = (int)value;
    }
}
