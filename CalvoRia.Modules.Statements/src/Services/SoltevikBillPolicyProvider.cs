/*
 * Decides whether outbound Soltevik bills may carry non-positive balances, and exposes whether
 * messages for such balances are suppressed. The gates run in order: the AllowNonPositiveBills
 * setting, then the engine capability, then an optional provider allow-list checked against the
 * active ERP provider. Any gate that fails, including a failed provider lookup, yields the
 * positive-only policy. Settings are read through an options monitor, so changes take effect on
 * the next call.
 */
using CalvoRia.Modules.Statements.Services.Channels;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Statements.Services;

/// <summary>
/// Singleton that derives the outbound bill admission policy from settings and capability:
/// BillIngestion:AllowNonPositiveBills, the engine's bills-non-positive capability, and the
/// active ERP provider. When non-positive bills are allowed and the engine reports the
/// capability as live, a non-empty BillIngestion:EnabledProviders list must contain the
/// active provider (case-insensitive) for the non-positive gate to open.
/// </summary>
internal sealed class SoltevikBillPolicyProvider : ISoltevikBillPolicyProvider
{
    private readonly IOptionsMonitor<BillIngestionSettings> _settingsMonitor;
    private readonly ISoltevikCapabilities _capabilities;
    private readonly IErpService _erpService;
    private readonly ILogger<SoltevikBillPolicyProvider> _logger;

    public SoltevikBillPolicyProvider(
        IOptionsMonitor<BillIngestionSettings> settingsMonitor,
        ISoltevikCapabilities capabilities,
        IErpService erpService,
        ILogger<SoltevikBillPolicyProvider> logger)
    {
        _settingsMonitor = settingsMonitor;
        _capabilities = capabilities;
        _erpService = erpService;
        _logger = logger;
    }

    /// <summary>
    /// This property reads the monitor on every access, so it reflects reloaded settings without a
    /// restart.
    /// </summary>
    public bool SuppressMessagesForNonPositiveBalance => _settingsMonitor.CurrentValue.SuppressNonPositiveMessages;

    public async Task<SoltevikBillBuildPolicy> GetAsync(CancellationToken cancellationToken = default)
    {
        // The settings are captured once, so every gate in this call sees the same snapshot even
        // if configuration reloads partway through.
        var settings = _settingsMonitor.CurrentValue;
        if (!settings.AllowNonPositiveBills)
            return SoltevikBillBuildPolicy.PositiveOnly;
        if (!_capabilities.IsLive("bills-non-positive"))
        {
            _logger.LogDebug(
                "Non-positive bill ingestion is not live for this engine (capability '{Capability}').",
                "bills-non-positive");
            return SoltevikBillBuildPolicy.PositiveOnly;
        }

        // An empty allow-list places no restriction on providers, so the policy opens without
        // querying the ERP service at all.
        if (settings.EnabledProviders.Length == 0)
            return new SoltevikBillBuildPolicy(true);

        var providerResult = await _erpService.GetActiveProviderAsync(cancellationToken);
        if (providerResult.IsError)
        {
            _logger.LogWarning(
                "Could not resolve the active ERP provider to evaluate bill ingestion policy: {Errors}. Falling back to positive-only bills.",
                string.Join(", ", providerResult.Errors.Select(e => e.Description)));
            return SoltevikBillBuildPolicy.PositiveOnly;
        }

        // The provider value is compared by its ToString text, ignoring case, so an allow-list
        // entry in lower case still matches the same name in mixed case.
        var activeProvider = providerResult.Value.ToString();
        if (!settings.EnabledProviders.Contains(activeProvider, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogDebug(
                "Non-positive bill ingestion is not enabled for active provider {Provider}.",
                activeProvider);
            return SoltevikBillBuildPolicy.PositiveOnly;
        }

        return new SoltevikBillBuildPolicy(true);
    }
}
