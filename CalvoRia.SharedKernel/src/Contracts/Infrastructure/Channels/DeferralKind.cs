namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Why a channel delivery was deferred.
/// </summary>
public enum DeferralKind
{
    /// <summary>
    /// A temporary condition; the delivery can be retried.
    /// </summary>
    Transient = 0,

    /// <summary>
    /// Deferred by a configured policy.
    /// </summary>
    Policy = 1,

    /// <summary>
    /// The channel's endpoint could not be reached.
    /// </summary>
    Unreachable = 2
}
