/*
 * Builds a health report on the application's configuration and removes config.json keys that no
 * definition covers. GetReportAsync loads the setting definitions and pending restart changes
 * first, then derives each part of the report from them and from the live IConfiguration: missing
 * required values, unknown file keys, feature switch states, provider layers and dependency
 * health. Missing required settings become critical issues that block readiness.
 * DeleteUnknownKeyAsync deletes a key from the file and reloads the configuration root so later
 * reports reflect the change.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Infrastructure.Configuration;
using CalvoRia.WebApp.Services.Features;
using CalvoRia.WebApp.Services.Integrations;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Telvonex.GalviTia.Core.Aggregation;

namespace CalvoRia.WebApp.Services.ConfigurationDoctor;

/// <summary>
/// Checks the effective settings against their definitions: required values that are missing,
/// restart-bound values changed since start, keys in config.json no definition knows, the feature
/// switches, the configuration layers and the dependencies GalviTia sees.
/// </summary>
public sealed class ConfigurationDoctorService(
    IConfigurationRepository definitions,
    IConfiguration configuration,
    IJsonConfigService configFile,
    PendingRestartService pendingRestarts,
    IFeatureCatalog features,
    IModuleRegistry modules,
    IIntegrationRegistry integrations,
    DependencyStatusAggregator dependencies) : IConfigurationDoctorService
{
    public async Task<ConfigurationDoctorReport> GetReportAsync(CancellationToken cancellationToken = default)
    {
        var defined = await definitions.GetAllDefinitionsAsync(cancellationToken);
        var pending = await pendingRestarts.GetPendingChangesAsync(cancellationToken);

        var evaluated = defined.Select(d =>
        {
            var value = configuration[d.Key];
            // A setting counts as missing only when it is required and both its current value and
            // its default are blank, so a required key with a non-blank default is never flagged.
            var missing = d.IsRequired && string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(d.DefaultValue);
            return new ConfigurationSettingEvaluation(d.Key, value, missing,
                pending.Any(p => string.Equals(p.Key, d.Key, StringComparison.OrdinalIgnoreCase)),
                missing ? "Required, but no value is set" : null);
        }).ToList();

        // The index pairs each definition with the evaluation built from it, so this relies on
        // defined yielding the same order here as in the Select above.
        var issues = defined.Where((d, i) => evaluated[i].IsMissingRequired)
            .Select(d => new ConfigurationDoctorIssue("critical", d.Key, $"{d.DisplayName ?? d.Key} is required", d.Description, d.Category, SettingHref(d.Category, d.Key)))
            .ToList();

        // Keys are compared without regard to case, and the tenant data key is never reported even
        // though no definition covers it.
        var unknown = (await configFile.GetAllRawAsync(cancellationToken))
            .Where(kv => defined.All(d => !string.Equals(d.Key, kv.Key, StringComparison.OrdinalIgnoreCase))
                && !string.Equals(kv.Key, TenantConfigConfigurationKeys.DataKey, StringComparison.OrdinalIgnoreCase))
            .Select(kv => new UnknownConfigurationKey(kv.Key, kv.Value))
            .ToList();

        var flags = features.All.Select(f =>
        {
            var sw = FeatureService.ReadSwitch(f, configuration, modules);
            // A pending restart wins over the configured value, so a switch that is on but
            // awaiting restart shows as Staged rather than Enabled.
            var state = sw.PendingRestart ? FeatureFlagState.Staged : sw.Configured ? FeatureFlagState.Enabled : FeatureFlagState.Disabled;
            // The section is the text before the first colon: for "Mail:Enabled" it is "Mail", and
            // the summary counts definitions whose keys start with "Mail:".
            var section = f.SwitchKey.Split(':')[0];
            return new FeatureFlagSummary(f.SwitchKey, f.Name, f.What, state,
                defined.Count(d => d.Key.StartsWith(section + ":", StringComparison.OrdinalIgnoreCase)));
        }).ToList();

        // Providers are numbered from 1 in registration order. A configuration that is not an
        // IConfigurationRoot yields no sources, and in-memory providers get false for the last
        // flag.
        var sources = ((configuration as IConfigurationRoot)?.Providers ?? [])
            .Select((p, i) => new OverrideSource(i + 1, p.ToString() ?? p.GetType().Name, p.GetType().Name.Replace("ConfigurationProvider", ""), "Later layers win over earlier ones.", p is not Microsoft.Extensions.Configuration.Memory.MemoryConfigurationProvider))
            .ToList();

        var snapshot = dependencies.Snapshot;
        // Critical issues come first, then one restart action per pending change, all linking to
        // the schedules page.
        var actions = issues.Select(i => new DoctorAction(i.Title, i.Description, i.Href, "warning-circle", i.Severity))
            .Concat(pending.Select(p => new DoctorAction($"Restart to apply {p.Key}", p.RestartReason ?? p.Description, "/schedules", "arrow-clockwise", "warning")))
            .ToList();

        return new ConfigurationDoctorReport
        {
            ReadinessState = issues.Count > 0 ? ReadinessState.Blocked
                : actions.Count > 0 || unknown.Count > 0 || snapshot.OverallStatus != HealthStatus.Healthy ? ReadinessState.NeedsAttention
                : ReadinessState.Ready,
            Actions = actions,
            Issues = issues,
            PendingRestarts = pending,
            UnknownKeys = unknown,
            FeatureFlags = flags,
            OverrideSources = sources,
            EvaluatedSettings = evaluated,
            UnhealthyDependencyCount = snapshot.Dependencies.Count(d => d.Status == HealthStatus.Unhealthy),
            DegradedDependencyCount = snapshot.Dependencies.Count(d => d.Status == HealthStatus.Degraded),
        };
    }

    public async Task<(bool Success, string Message)> DeleteUnknownKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        // Defined settings and keys absent from config.json are refused before anything is
        // deleted.
        if (await definitions.GetDefinitionAsync(key, cancellationToken) is not null)
            return (false, $"{key} is a defined setting and stays.");
        if (await configFile.GetAsync(key, cancellationToken) is null)
            return (false, $"{key} is not in config.json.");
        await configFile.DeleteAsync(key, cancellationToken);
        (configuration as IConfigurationRoot)?.Reload();
        return (true, $"{key} removed from config.json.");
    }

    /// <summary>
    /// Links to the owning integration's settings page for the key when one owns the category,
    /// otherwise back to the doctor page.
    /// </summary>
    private string SettingHref(string? category, string key) =>
        category is not null && integrations.OwnerOfSettingsCategory(category) is { } owner
            ? IntegrationRoutes.Settings(owner.Id, key)
            : "/configuration/doctor";
}
