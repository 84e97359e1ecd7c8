using System.Collections.Generic;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Outcome of one channel attempt. Skipped and Deferred default to false, so a plain construction
/// is an attempt whose result is IsSuccess alone.
/// </summary>
public record ChannelDistributionResult(
    bool IsSuccess,
    string? ReferenceId = null,
    string? ViewLink = null,
    string? ErrorMessage = null,
    bool Skipped = false,
    string? SkipReason = null,
    // DEFERRAL — the provider is intentionally not attempting this channel right
    // now (circuit breaker open, outside the send window, …). NOT a failure: the
    // workflow leaves the step Scheduled so a later run picks it up, and it does
    // NOT count against the retry budget. Distinct from Skipped (terminal) and
    // IsSuccess=false (attempted + failed).
    bool Deferred = false,
    string? DeferReason = null,
    // Earliest moment a later run should retry this channel. Null = "whenever".
    System.TimeSpan? RetryAfter = null,
    // WHY the deferral happened, so the workflow's two bounds can budget it
    // separately. Transient+Future => unbounded; PastDue or
    // Transient-without-RetryAfter => attempt-bounded. Ignored when Deferred
    // is false. Defaults to Transient so every existing provider + every record
    // construction site is unchanged — opting INTO the dangerous category is an
    // explicit act, the same posture as RestartPolicy.Manual.
    DeferralKind Deferral = DeferralKind.Transient
)
{
    /// <summary>
    /// Optional extra data from the provider, set by initializer; null when the provider adds none.
    /// </summary>
    public Dictionary<string, object>? Metadata { get; init; }
}
