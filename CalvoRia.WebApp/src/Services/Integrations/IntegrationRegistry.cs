using System;
using System.Collections.Generic;
using System.Linq;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// Every <see cref="IntegrationDescriptor"/> contributed by a module is validated up front, so a
/// duplicate id, or one that takes the reserved active-ERP alias, fails at startup rather than in
/// front of a user.
/// </summary>
public sealed class IntegrationRegistry : IIntegrationRegistry
{
    private readonly IModuleRegistry _modules;
    private readonly IErpPluginInfo _erp;
    private readonly IConfiguration _configuration;

    public IntegrationRegistry(
        IEnumerable<IntegrationDescriptor> descriptors,
        IModuleRegistry modules,
        IErpPluginInfo erp,
        IConfiguration configuration)
    {
        _modules = modules;
        _erp = erp;
        _configuration = configuration;

        var list = descriptors.ToList();

        // Ids are compared without case, so "SolteVik" and "soltevik" count as the same id and the
        // first such group found is reported.
        var duplicateId = list.GroupBy(d => d.Id, StringComparer.OrdinalIgnoreCase)
                              .FirstOrDefault(g => g.Count() > 1);
        if (duplicateId is not null)
            throw new InvalidOperationException($"Integration id '{duplicateId.Key}' is registered more than once.");

        // "erp" is the synthetic link into the running ERP; a real descriptor with that id would
        // shadow it in Find and in every route built from it.
        if (list.Any(d => string.Equals(d.Id, "erp", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("'erp' is reserved for the active-ERP link.");

        // Sorted once here, so the nav, ActiveErp and every owner lookup see the same order:
        // category, then NavOrder, then name without case.
        All = list
            .OrderBy(d => d.Category)
            .ThenBy(d => d.NavOrder)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        NavItems = All.Where(d => d.ShowInNav).ToList();
    }

    public IReadOnlyList<IntegrationDescriptor> All { get; }

    public IReadOnlyList<IntegrationDescriptor> NavItems { get; }

    public IntegrationDescriptor? Find(string id) =>
        All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    public bool IsModuleEnabled(IntegrationDescriptor integration)
    {
        // An integration with no module name is always treated as enabled; a named module that is
        // not registered counts as disabled.
        if (integration.ModuleName is null)
            return true;

        return _modules.GetModule(integration.ModuleName)?.IsEnabled ?? false;
    }

    public string RunningErpProvider => _erp.ActiveProvider;

    /// <summary>
    /// What the configuration asks for, which can differ from RunningErpProvider until the app
    /// restarts; an empty or missing value falls back to the running provider.
    /// </summary>
    public string ConfiguredErpProvider
    {
        get
        {
            var configured = _configuration[ErpConfigurationKeys.GetFullKey(nameof(ErpConfigurationKeys.ActiveProvider))];

            return string.IsNullOrEmpty(configured) ? _erp.ActiveProvider : configured.Trim();
        }
    }

    public IntegrationDescriptor? ActiveErp => All.FirstOrDefault(IsActiveErp);

    /// <summary>
    /// Matched against the running provider, not the configured one, so a pending switch does not
    /// move ownership before restart.
    /// </summary>
    public bool IsActiveErp(IntegrationDescriptor integration) =>
        integration.Category == IntegrationCategory.ErpConnector &&
        integration.ErpProvider is { } provider &&
        string.Equals(provider, RunningErpProvider, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Several integrations may claim the same job; Prefer picks one, and null means none claims
    /// it.
    /// </summary>
    public IntegrationDescriptor? OwnerOf(string jobId) =>
        Prefer(All.Where(d => d.Flows.Any(f => string.Equals(f.JobId, jobId, StringComparison.OrdinalIgnoreCase))).ToList());

    public IntegrationDescriptor? OwnerOfHealthCheck(string checkName) =>
        Prefer(All.Where(d => d.HealthChecks.Contains(checkName, StringComparer.OrdinalIgnoreCase)).ToList());

    public IntegrationDescriptor? OwnerOfSettingsCategory(string category) =>
        Prefer(All.Where(d => d.SettingsCategories.Contains(category, StringComparer.OrdinalIgnoreCase)).ToList());

    /// <summary>
    /// A feature owner beats a generic ERP connector; among connectors the active ERP comes first,
    /// and otherwise the first owner found is taken.
    /// </summary>
    private IntegrationDescriptor? Prefer(List<IntegrationDescriptor> owners) =>
        owners.FirstOrDefault(d => d.Category != IntegrationCategory.ErpConnector)
        ?? owners.FirstOrDefault(IsActiveErp)
        ?? owners.FirstOrDefault();
}
