using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Repository for <see cref="DistributionChannelSettings" /> managing per-account statement-distribution
/// channel configuration (Soltevik, Email, SMS, Print, WhatsApp) with automatic global-default fallback.
/// </summary>
/// <remarks>
/// <para>
/// Every account's channel settings cascade: account-specific config in the database wins; if absent,
/// falls back to the global default stored with a sentinel AccountNumber (
/// <see cref="CalvoRia.SharedKernel.Constants.TenantThresholds.GlobalFallbackAccountNumber" />).
/// </para>
/// <para>
/// The repository also supplies per-account Soltevik credentials (IP, Port, ShopCode). The Soltevik channel
/// can be disabled or invalid in this layer, yet credentials may still be returned for diagnostic/test
/// purposes. Enabled-status checks are the responsibility of the caller / channel.
/// </para>
/// <para>
/// All queries use <c>IgnoreQueryFilters</c> to bypass the tenant filter — the caller isn't bound to any
/// tenant context, so you can fetch distribution config across all tenants.
/// </para>
/// </remarks>
public interface IChannelSettingsRepository
{
    /// <summary>
    /// Gets all distribution channel settings for a specific account.
    /// </summary>
    /// <param name="accountNumber">The account number.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of distribution channel settings for the account.</returns>
    Task<List<DistributionChannelSettings>> GetByAccountAsync(string accountNumber, CancellationToken ct = default);
    
    /// <summary>
    /// Gets specific channel settings for an account and channel type.
    /// </summary>
    /// <param name="accountNumber">The account number.</param>
    /// <param name="channel">The distribution channel.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Channel settings or null if not found.</returns>
    Task<DistributionChannelSettings?> GetByAccountAndChannelAsync(
        string accountNumber, 
        string channel, 
        CancellationToken ct = default);
    
    /// <summary>
    /// Gets global default channel settings (for accounts without specific config).
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of global default settings.</returns>
    Task<List<DistributionChannelSettings>> GetGlobalDefaultsAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Creates or updates distribution channel settings for an account and channel.
    /// </summary>
    /// <param name="settings">The settings to upsert.</param>
    /// <param name="ct">Cancellation token.</param>
    Task UpsertAsync(DistributionChannelSettings settings, CancellationToken ct = default);
}
