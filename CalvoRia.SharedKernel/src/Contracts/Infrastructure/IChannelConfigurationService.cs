using CalvoRia.SharedKernel.Configuration;
using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Service for managing per-account channel configuration.
/// </summary>
public interface IChannelConfigurationService
{
    /// <summary>
    /// Gets distribution channel settings for an account.
    /// Falls back to global defaults if account-specific config doesn't exist.
    /// </summary>
    /// <param name="accountNumber">The account number.</param>
    /// <returns>List of channel settings for the account.</returns>
    Task<ErrorOr<List<ChannelConfiguration>>> GetEnabledChannelsAsync(string accountNumber, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets channel settings for an account and channel combination.
    /// </summary>
    /// <param name="accountNumber">The account number.</param>
    /// <param name="channel">The distribution channel.</param>
    /// <returns>Channel settings or null if not found (uses defaults).</returns>
    Task<ErrorOr<ChannelConfiguration>> GetChannelConfigAsync(string accountNumber, DistributionChannel channel, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a channel is enabled for an account.
    /// </summary>
    Task<bool> IsChannelEnabledAsync(string accountNumber, DistributionChannel channel, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the global default channel configuration.
    /// </summary>
    Task<ErrorOr<List<ChannelConfiguration>>> GetGlobalDefaultsAsync(CancellationToken cancellationToken = default);
}
