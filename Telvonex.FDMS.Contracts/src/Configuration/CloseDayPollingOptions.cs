namespace Telvonex.FDMS.Contracts.Configuration;

/// <summary>
/// Configuration options for close day status polling.
/// </summary>
public sealed class CloseDayPollingOptions
{
    /// <summary>
    /// Delay before the first polling attempt after submitting close day.
    /// </summary>
    public TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Interval between polling attempts.
    /// </summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Maximum number of polling attempts before giving up.
    /// </summary>
    public int MaxAttempts { get; set; } = 10;
}
