/*
 * Checks module discovery and ERP plugin discovery against the module and provider classes
 * declared in these test files. AddModules is expected to apply the Modules:<name>:Enabled
 * settings and the dependency lists. AddErpPlugins is expected to register the provider named by
 * ErpSettings:ActiveProvider as a keyed service and to report issues through IErpPluginInfo. Each
 * test builds its own ServiceCollection and provider. ProbeErpModule and ProbeErpService supply
 * the "Probe" provider; the tests resolve its service but never call its methods, every one of
 * which throws NotSupportedException.
 */
using CalvoRia.Modules.KernelProbe;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Plugins;
using CalvoRia.SharedKernel.DependencyInjection;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SharedKernel.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Builds an in-memory IConfiguration from key-value tuples, so each test states only the
    /// settings it needs.
    /// </summary>
    private static IConfiguration Config(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))).Build();

    [Fact]
    public void AddModules_registers_enabled_modules_and_skips_disabled_orphaned_and_cyclic_ones()
    {
        var services = new ServiceCollection();
        // SwitchedOff is enabled by default, so only this setting turns it off.
        services.AddModules(Config(("Modules:SwitchedOff:Enabled", "false")));
        using var sp = services.BuildServiceProvider();

        var registry = sp.GetRequiredService<IModuleRegistry>();
        Assert.True(registry.GetModule("Probe")!.IsEnabled);
        Assert.False(registry.GetModule("SwitchedOff")!.IsEnabled);
        // Orphan depends on "NotInstalled", which no module declares.
        Assert.False(registry.GetModule("Orphan")!.IsEnabled);
        // Two modules that depend on each other are both skipped, and discovery still ends.
        Assert.False(registry.GetModule("CycleFirst")!.IsEnabled);
        Assert.False(registry.GetModule("CycleSecond")!.IsEnabled);
        Assert.Equal(["Probe"], registry.GetEnabledModules().Select(m => m.Name));
        Assert.Equal(typeof(ProbeRegistrar), registry.GetModule("Probe")!.ServiceRegistrarType);
        // Assert.Single shows ProbeRegistrar ran exactly once, and Priority 7 shows the
        // registration came from it.
        Assert.Equal(7, Assert.Single(sp.GetServices<ProbeRegistration>()).Priority);
    }

    [Fact]
    public void AddErpPlugins_registers_the_active_providers_keyed_service_and_plugin_info()
    {
        var config = Config(("ErpSettings:ActiveProvider", "Probe"));
        var services = new ServiceCollection().AddSingleton(config);
        services.AddErpPlugins(config);
        using var sp = services.BuildServiceProvider();

        var info = sp.GetRequiredService<IErpPluginInfo>();
        Assert.Contains("Probe", info.DiscoveredProviders);
        Assert.Equal("Probe", info.ActiveProvider);
        Assert.DoesNotContain(info.RegistrationIssues, i => i.Contains("'Probe'"));
        // Lexical is carried over from ProbeErpModule's AccountNumberKind into the capabilities
        // service.
        Assert.Equal(AccountNumberKind.Lexical, sp.GetRequiredService<IErpProviderCapabilities>().ActiveAccountNumberKind);

        // ProbeErpService is registered as scoped, so it is resolved through a scope.
        using var scope = sp.CreateScope();
        Assert.IsType<ProbeErpService>(scope.ServiceProvider.GetRequiredService<IActiveErp>().Get<IErpService>());
        // The fallback for an unconfigured ERP stays reachable under "None".
        Assert.NotNull(scope.ServiceProvider.GetKeyedService<IErpService>(ActiveErpProvider.None.ToString()));
    }

    [Fact]
    public void AddErpPlugins_reports_a_configured_provider_that_no_plugin_offers()
    {
        var services = new ServiceCollection();
        // No module in these files has the ProviderKey "Nowhere", so the issue list must name it
        // in quotes.
        services.AddErpPlugins(Config(("ErpSettings:ActiveProvider", "Nowhere")));
        using var sp = services.BuildServiceProvider();

        Assert.Contains(sp.GetRequiredService<IErpPluginInfo>().RegistrationIssues, i => i.Contains("'Nowhere'"));
    }
}

/// <summary>
/// The keyed registration uses ProviderKey, so the key matches the value given in
/// ErpSettings:ActiveProvider.
/// </summary>
public sealed class ProbeErpModule : IErpProviderModule
{
    public string ProviderKey => "Probe";
    public AccountNumberKind AccountNumberKind => AccountNumberKind.Lexical;

    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
        => services.AddKeyedScoped<IErpService, ProbeErpService>(ProviderKey);
}

public sealed class ProbeErpService : IErpService
{
    public Task<ErrorOr<ActiveErpProvider>> GetActiveProviderAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErrorOr<ErpTransactionResultDto>> CreateTransactionAsync(ErpTransactionCreateDto t, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErrorOr<ErpPostingResultDto>> PostTransactionAsync(string id, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErpTransactionResultDto> FindTransactionBySoltevikIdAsync(string id, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErrorOr<ErpStatementResultDto>> GenerateStatementAsync(string? a, int y, int m, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErrorOr<IReadOnlyList<ErpBillingPeriodDto>>> GetBillingPeriodsAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErrorOr<ErpBillingPeriodDto>> GetLatestBillingPeriodAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ErrorOr<GenericErpTransactionDto>> GetFullTransactionAsync(string id, CancellationToken ct = default) => throw new NotSupportedException();
    public IAsyncEnumerable<ErpStatementSummaryDto> GetStatementsStreamAsync(ErpStatementFilterDto f, CancellationToken ct = default) => throw new NotSupportedException();
}
