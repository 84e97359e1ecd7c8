using CalvoRia.SharedKernel.Extensions;

namespace CalvoRia.SharedKernel.Events;

/// <summary>
/// An integration event stored in a module's database in the same transaction as the change that
/// raised it; <c>ProcessOutboxJob</c> dispatches it later. Times are stored as Unix milliseconds.
/// </summary>
public class OutboxMessage
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string Type { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Error { get; set; }
    public int RetryCount { get; set; }
    public long OccurredOnUtcTimestamp { get; set; }
    public long? ProcessedOnUtcTimestamp { get; set; }

    public bool IsProcessed => ProcessedOnUtcTimestamp.HasValue;

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public DateTimeOffset OccurredOnUtc
    {
        get => OccurredOnUtcTimestamp.FromUnixTimeMilliseconds();
        set => OccurredOnUtcTimestamp = value.ToUnixTimeMilliseconds();
    }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public DateTimeOffset? ProcessedOnUtc
    {
        get => ProcessedOnUtcTimestamp.FromUnixTimeMilliseconds();
        set => ProcessedOnUtcTimestamp = value?.ToUnixTimeMilliseconds();
    }
}
