/*
 * Runs a set of configuration checks before statements are distributed and reports every problem
 * it finds in one result. It asks the channel configuration service whether the Soltevik, Email
 * and Sms channels are enabled. It reads the Soltevik short code from the tenant cache or from
 * configuration, and it reads the ERP account range bounds from configuration. The ERP
 * capabilities object decides whether leaving the range blank is acceptable. No check stops the
 * others, so one call can return several validation errors at once.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Contracts.Plugins;
using ErrorOr;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.Modules.Statements.Services;

/// <summary>
/// Validates the preconditions for a distribution run before any batch flow is dispatched.
/// Catches obvious mis-configuration that would otherwise produce opaque runtime errors
/// (no enabled Soltevik channel, unconfigured Soltevik ShortCode, half-configured ERP account range).
/// </summary>
public class DistributionPreflightService : IDistributionPreflightService
{
    private readonly IChannelConfigurationService _channelConfigurationService;
    private readonly ITenantConfigRepository _tenantConfigRepository;
    private readonly IConfiguration _configuration;
    private readonly IErpProviderCapabilities _erpCapabilities;

    public DistributionPreflightService(
        IChannelConfigurationService channelConfigurationService,
        ITenantConfigRepository tenantConfigRepository,
        IConfiguration configuration,
        IErpProviderCapabilities erpCapabilities)
    {
        _channelConfigurationService = channelConfigurationService;
        _tenantConfigRepository = tenantConfigRepository;
        _configuration = configuration;
        _erpCapabilities = erpCapabilities;
    }

    /// <summary>
    /// Errors are collected into a list rather than returned on first failure, so an operator sees
    /// every misconfiguration from a single preflight run.
    /// </summary>
    public async Task<ErrorOr<Success>> ValidateAsync(CancellationToken ct = default)
    {
        var errors = new List<Error>();

        // This flag is used twice: once to report the missing-channel error and again below to
        // decide whether the short code check applies at all.
        var soltevikEnabled = await _channelConfigurationService.IsChannelEnabledAsync(
            accountNumber: string.Empty,
            DistributionChannel.Soltevik,
            ct);
        if (!soltevikEnabled)
        {
            errors.Add(Error.Validation(
                code: "Preflight.NoChannels",
                description: "No implemented distribution channels are enabled. " +
                             "Enable the Soltevik channel to distribute statements."));
        }

        // Every enabled stub channel is reported; its sender does not dispatch anything.
        foreach (var stubChannel in new[]
                 {
                     DistributionChannel.Email,
                     DistributionChannel.Sms
                 })
        {
            // Each stub channel adds its own error, so with both Email and Sms enabled two
            // UnimplementedChannel errors are returned.
            var stubEnabled = await _channelConfigurationService.IsChannelEnabledAsync(
                accountNumber: string.Empty,
                stubChannel,
                ct);
            if (stubEnabled)
            {
                errors.Add(Error.Validation(
                    code: "Preflight.UnimplementedChannel",
                    description: $"The {stubChannel} distribution channel is enabled in Settings but its " +
                                 $"sender is a stub — statements routed through it will be silently " +
                                 $"skipped at runtime. Disable it on the Distribution settings page " +
                                 $"until a real implementation ships."));
            }
        }

        // The short code is only required when Soltevik is on; with Soltevik off only the channel
        // error above is reported.
        if (soltevikEnabled)
        {
            // The cached tenant short code wins. The configuration key is read only when the cache
            // returns null, so a cached blank string is not replaced and still fails the
            // whitespace check below.
            var soltevikShortCode = _tenantConfigRepository.GetCachedShortCode()
                ?? _configuration[SoltevikConfigurationKeys.GetFullKey(nameof(SoltevikSettings.ServiceProviderShortCode))];
            if (string.IsNullOrWhiteSpace(soltevikShortCode))
            {
                errors.Add(Error.Validation(
                    code: "Preflight.Soltevik.MissingShortCode",
                    description: "Soltevik channel is enabled but ServiceProviderShortCode is not configured. " +
                                 "Set Soltevik:ServiceProviderShortCode."));
            }
        }

        // ERP account range: StatementStartAccount and StatementEndAccount must be set
        // together or both left blank. Leaving both blank is only valid when the active
        // provider supports an unbounded account range.
        var statementStart = _configuration[ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.StatementStartAccount)];
        var statementEnd = _configuration[ErpConfigurationKeys.GetFullKey(ErpConfigurationKeys.StatementEndAccount)];
        // Whitespace-only values count as unset, the same as a missing key.
        var hasStart = !string.IsNullOrWhiteSpace(statementStart);
        var hasEnd = !string.IsNullOrWhiteSpace(statementEnd);

        // The XOR is true only when exactly one bound is set: start "1000" with a blank end gives
        // true ^ false, which is a partial range. Both set or both blank falls through.
        if (hasStart ^ hasEnd)
        {
            errors.Add(Error.Validation(
                code: "Preflight.Erp.PartialAccountRange",
                description:
                    "ERP account range is half-configured. Set both " +
                    "ErpSettings:StatementStartAccount and " +
                    "ErpSettings:StatementEndAccount, or clear both to " +
                    "cover every account."));
        }
        else if (!hasStart && !_erpCapabilities.ActiveSupportsUnboundedAccountRange)
        {
            // This branch is reached only when both bounds are blank, because the partial case was
            // handled above. A blank range is rejected unless the active provider supports an
            // unbounded account range.
            errors.Add(Error.Validation(
                code: "Preflight.Erp.MissingAccountRange",
                description:
                    $"ERP account range is not configured, and provider " +
                    $"'{_erpCapabilities.ActiveProvider}' requires one. Set " +
                    $"ErpSettings:StatementStartAccount and " +
                    $"ErpSettings:StatementEndAccount."));
        }

        // A non-empty list converts implicitly to an ErrorOr carrying all collected errors; an
        // empty list means every check passed.
        return errors.Count > 0
            ? errors
            : Result.Success;
    }
}
