using CalvoRia.WebApp.Services.ConfigurationDoctor;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// What an integration needs before it may go live, derived from the configuration doctor report.
/// A pure projection — the same report the Configuration Doctor shows, filtered to the
/// integration's settings categories — so readiness can never disagree with the doctor.
/// </summary>
/// <param name="MissingRequired">Critical doctor issues in this integration's categories.</param>
/// <param name="PendingRestarts">
/// Settings waiting on a restart that fall in this integration's categories.
/// </param>
public sealed record IntegrationReadiness(
    IReadOnlyList<ConfigurationDoctorIssue> MissingRequired,
    IReadOnlyList<PendingRestartSummary> PendingRestarts)
{
    /// <summary>No blocking configuration issue and no settings waiting on a host restart.</summary>
    public bool IsReady => MissingRequired.Count == 0 && PendingRestarts.Count == 0;

    /// <summary>
    /// Builds readiness from one doctor report; an integration with no settings categories matches
    /// nothing, so it is always ready.
    /// </summary>
    public static IntegrationReadiness From(
        ConfigurationDoctorReport report, IntegrationDescriptor integration)
    {
        var categories = integration.SettingsCategories;
        // Issues or restarts with a null category never count against any integration; matching
        // ignores case, so "Crm" and "crm" are one category.
        bool InScope(string? category) =>
            category is not null && categories.Contains(category, StringComparer.OrdinalIgnoreCase);

        // Only the exact lowercase severity "critical" blocks; warnings and other casings pass
        // through.
        var missing = report.Issues
            .Where(i => i.Severity == "critical" && InScope(i.Category))
            .ToList();
        var pending = report.PendingRestarts.Where(r => InScope(r.Category)).ToList();

        return new IntegrationReadiness(missing, pending);
    }
}
