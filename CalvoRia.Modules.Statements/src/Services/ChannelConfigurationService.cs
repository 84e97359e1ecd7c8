/*
 * Resolves which statement distribution channels apply to an account, with their priority and
 * retry settings. It checks the account's database rows first, then global database rows, then
 * configuration keys under StatementDistribution:Channels. GetEnabledChannelsAsync and
 * GetChannelConfigAsync each walk this chain, one for a list and one for a single channel;
 * IsChannelEnabledAsync turns the single-channel result into a bool, and GetGlobalDefaultsAsync is
 * both public and the list path's second tier. The public methods that return ErrorOr catch every
 * exception, log it and return a Failure error, so callers see errors as values instead of throws.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using ErrorOr;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Services;

/// <summary>
/// Service for managing channel configurations stored in database.
/// Provides hierarchical configuration: Account-specific → Global defaults → Appsettings fallback
/// </summary>
public class ChannelConfigurationService : IChannelConfigurationService
{
    private readonly IChannelSettingsRepository _channelSettingsRepository;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ChannelConfigurationService> _logger;

    public ChannelConfigurationService(
        IChannelSettingsRepository channelSettingsRepository,
        IConfiguration configuration,
        ILogger<ChannelConfigurationService> logger)
    {
        _channelSettingsRepository = channelSettingsRepository;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Get all enabled channels for a specific account, ordered by priority.
    /// Tries account-specific settings first, falls back to global defaults.
    /// </summary>
    public async Task<ErrorOr<List<ChannelConfiguration>>> GetEnabledChannelsAsync(
        string accountNumber,
        CancellationToken cancellationToken = default)
    {
        // Exceptions from the repository, or from Enum.Parse on a stored channel name that matches
        // no DistributionChannel member, reach the catch and become a Failure, so one bad row
        // fails the whole list.
        try
        {
            // Try account-specific settings first
            var accountSettings = await _channelSettingsRepository.GetByAccountAsync(accountNumber, cancellationToken);

            // If an account has rows but all of them are disabled, an empty list is returned
            // instead of falling through to global defaults.
            if (accountSettings.Any())
            {
                // Sorting is ascending, so Priority 1 comes before Priority 2; rows with equal
                // priority keep the repository's order because OrderBy is stable.
                var enabledSettings = accountSettings
                    .Where(s => s.IsEnabled)
                    .OrderBy(s => s.Priority)
                    .ToList();

                if (enabledSettings.Any())
                {
                    _logger.LogDebug("Found {Count} account-specific channel settings for {Account}", 
                        enabledSettings.Count, accountNumber);

                    // Account rows carry their own email, mobile number and customer name, which
                    // the global and appsettings tiers always leave null.
                    return enabledSettings.Select(s => new ChannelConfiguration(
                        Channel: Enum.Parse<DistributionChannel>(s.Channel),
                        IsEnabled: s.IsEnabled,
                        Priority: s.Priority,
                        MaxRetryAttempts: s.MaxRetryAttempts,
                        EmailAddress: s.EmailAddress,
                        MobileNumber: s.MobileNumber,
                        CustomerName: s.CustomerName
                    )).ToList();
                }

                // An empty list is a success value, not an error, so callers must check the count
                // rather than IsError.
                return new List<ChannelConfiguration>();
            }

            // Fall back to global defaults
            _logger.LogDebug("No account-specific settings for {Account}, using global defaults", accountNumber);
            // GetGlobalDefaultsAsync handles its own exceptions, so its Failure result passes
            // through here unchanged and is not logged a second time by this catch.
            return await GetGlobalDefaultsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting enabled channels for account {Account}", accountNumber);
            // Only the exception message reaches the Error; the stack trace is kept only in the
            // log entry above.
            return Error.Failure("ChannelConfig.GetEnabledChannelsFailed", ex.Message);
        }
    }

    /// <summary>
    /// Get configuration for a specific channel and account.
    /// </summary>
    public async Task<ErrorOr<ChannelConfiguration>> GetChannelConfigAsync(
        string accountNumber,
        DistributionChannel channel,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The enum's name is passed to the repository as the channel key, and Enum.Parse below
            // turns the stored value back into the enum.
            var channelString = channel.ToString();

            // Try account-specific setting first
            var accountSetting = await _channelSettingsRepository.GetByAccountAndChannelAsync(
                accountNumber, channelString, cancellationToken);

            if (accountSetting is not null)
            {
                // A disabled account row is final here. Like GetEnabledChannelsAsync, it does
                // not fall back to the global setting.
                if (!accountSetting.IsEnabled)
                {
                    return Error.Validation("ChannelConfig.ChannelDisabled", 
                        $"Channel {channel} is disabled for account {accountNumber}");
                }

                // IsEnabled is always true here, because the disabled case has already returned.
                return new ChannelConfiguration(
                    Channel: Enum.Parse<DistributionChannel>(accountSetting.Channel),
                    IsEnabled: accountSetting.IsEnabled,
                    Priority: accountSetting.Priority,
                    MaxRetryAttempts: accountSetting.MaxRetryAttempts,
                    EmailAddress: accountSetting.EmailAddress,
                    MobileNumber: accountSetting.MobileNumber,
                    CustomerName: accountSetting.CustomerName
                );
            }

            // Fall back to global setting
            var globalSetting = await _channelSettingsRepository.GetByAccountAndChannelAsync(
                null, channelString, cancellationToken);

            // Reached only when the account has no row for this channel.
            if (globalSetting is not null)
            {
                if (!globalSetting.IsEnabled)
                {
                    return Error.Validation("ChannelConfig.ChannelDisabled", 
                        $"Channel {channel} is globally disabled");
                }

                // Global rows supply no contact details, so email, mobile number and customer name
                // stay null.
                return new ChannelConfiguration(
                    Channel: Enum.Parse<DistributionChannel>(globalSetting.Channel),
                    IsEnabled: globalSetting.IsEnabled,
                    Priority: globalSetting.Priority,
                    MaxRetryAttempts: globalSetting.MaxRetryAttempts,
                    EmailAddress: null,
                    MobileNumber: null,
                    CustomerName: null
                );
            }

            // Final fallback to appsettings
            return GetChannelConfigFromAppSettings(channel);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting channel config for {Channel} on account {Account}", 
                channel, accountNumber);
            return Error.Failure("ChannelConfig.GetConfigFailed", ex.Message);
        }
    }

    /// <summary>
    /// Check if a specific channel is enabled for an account.
    /// </summary>
    public async Task<bool> IsChannelEnabledAsync(
        string accountNumber,
        DistributionChannel channel,
        CancellationToken cancellationToken = default)
    {
        var configResult = await GetChannelConfigAsync(accountNumber, channel, cancellationToken);
        // Every error yields false, whether it is a disabled channel at any tier or a Failure from
        // an exception. The IsEnabled check is a second guard, since every success from
        // GetChannelConfigAsync is already enabled.
        return !configResult.IsError && configResult.Value.IsEnabled;
    }

    /// <summary>
    /// Get global default channel configurations.
    /// </summary>
    public async Task<ErrorOr<List<ChannelConfiguration>>> GetGlobalDefaultsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike the account tier, an empty or fully disabled set of global rows does not end
            // the search here.
            var globalSettings = await _channelSettingsRepository.GetGlobalDefaultsAsync(cancellationToken);
            
            var enabledChannels = globalSettings
                .Where(s => s.IsEnabled)
                .OrderBy(s => s.Priority)
                .ToList();

            // Example: if the global rows for two channels are both disabled, enabledChannels is
            // empty, so the result comes from appsettings instead of an empty list.
            if (enabledChannels.Any())
            {
                return enabledChannels.Select(s => new ChannelConfiguration(
                    Channel: Enum.Parse<DistributionChannel>(s.Channel),
                    IsEnabled: s.IsEnabled,
                    Priority: s.Priority,
                    MaxRetryAttempts: s.MaxRetryAttempts,
                    EmailAddress: null,
                    MobileNumber: null,
                    CustomerName: null
                )).ToList();
            }

            // Fallback to appsettings if no global channel settings in database
            return GetDefaultsFromAppSettings();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting global defaults");
            return Error.Failure("ChannelConfig.GetDefaultsFailed", ex.Message);
        }
    }

    /// <summary>
    /// Fallback: Get channel configuration from appsettings.json.
    /// </summary>
    private ErrorOr<ChannelConfiguration> GetChannelConfigFromAppSettings(DistributionChannel channel)
    {
        // The enum interpolates as its member name, so a channel named X reads keys under
        // StatementDistribution:Channels:X.
        var section = $"StatementDistribution:Channels:{channel}";
        
        // Unset keys default to the channel's default (as the job registrar reads it), a priority
        // equal to the enum's numeric value, and 3 retries.
        var config = new ChannelConfiguration(
            Channel: channel,
            IsEnabled: StatementDistributionConfigurationKeys.IsChannelEnabled(_configuration, channel),
            Priority: _configuration.GetValue<int>($"{section}:Priority", (int)channel),
            MaxRetryAttempts: _configuration.GetValue<int>($"{section}:MaxRetryAttempts", 3),
            EmailAddress: null,
            MobileNumber: null,
            CustomerName: null
        );

        // A disabled result gets the same ChannelDisabled Validation code as the database tiers,
        // with a message naming configuration as its source.
        if (!config.IsEnabled)
        {
            return Error.Validation("ChannelConfig.ChannelDisabled", 
                $"Channel {channel} is disabled in configuration");
        }

        return config;
    }

    /// <summary>
    /// Fallback: Get defaults from appsettings.json.
    /// </summary>
    private List<ChannelConfiguration> GetDefaultsFromAppSettings()
    {
        var configurations = new List<ChannelConfiguration>();

        // Every enum member is checked, in the order of its underlying values, and only enabled
        // ones are added.
        foreach (DistributionChannel channel in Enum.GetValues(typeof(DistributionChannel)))
        {
            var section = $"StatementDistribution:Channels:{channel}";
            var enabled = StatementDistributionConfigurationKeys.IsChannelEnabled(_configuration, channel);
            
            if (enabled)
            {
                configurations.Add(new ChannelConfiguration(
                    Channel: channel,
                    IsEnabled: enabled,
                    Priority: _configuration.GetValue<int>($"{section}:Priority", (int)channel),
                    MaxRetryAttempts: _configuration.GetValue<int>($"{section}:MaxRetryAttempts", 3),
                    EmailAddress: null,
                    MobileNumber: null,
                    CustomerName: null
                ));
            }
        }

        // With no Priority keys set, each priority equals the enum's numeric value, so the list
        // comes out in enum order. For example, a channel with value 2 and Priority set to 0 moves
        // ahead of a channel with value 1 left unset.
        return configurations.OrderBy(c => c.Priority).ToList();
    }
}
