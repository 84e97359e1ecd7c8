/*
 * Holds one distribution channel's settings for a customer: enabled flag, priority, retry limit
 * and contact details.
 */
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Configuration for a specific distribution channel
/// </summary>
public record ChannelConfiguration(
    DistributionChannel Channel,
    bool IsEnabled,
    int Priority,
    int MaxRetryAttempts,
    string EmailAddress,
    string MobileNumber,
    string CustomerName)
{
    /// <summary>
    /// Has no default value, so it stays null unless set in an object initializer.
    /// </summary>
    public Dictionary<string, object> Metadata { get; init; }
}
