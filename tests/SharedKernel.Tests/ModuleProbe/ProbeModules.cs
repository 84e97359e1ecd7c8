/*
 * Declares the modules and registrar that DiscoveryTests expects discovery to find, each set up
 * for one case. Probe is a plain enabled module, and SwitchedOff is enabled by default, so only
 * configuration turns it off. Orphan depends on a name no module declares, and CycleFirst and
 * CycleSecond depend on each other. ProbeRegistrar adds a ProbeRegistration carrying its Priority,
 * so the test can see that it ran.
 */
using CalvoRia.SharedKernel.Contracts.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.Modules.KernelProbe;

/// <summary>
/// Holds the priority of the registrar that created it.
/// </summary>
public sealed record ProbeRegistration(int Priority);

public sealed class ProbeModule : IModule
{
    public string ModuleName => "Probe";
    public string ModuleVersion => "1.0";
    public bool IsEnabledByDefault => true;
}

public sealed class SwitchedOffModule : IModule
{
    public string ModuleName => "SwitchedOff";
    public string ModuleVersion => "1.0";
    public bool IsEnabledByDefault => true;
}

public sealed class OrphanModule : IModule
{
    public string ModuleName => "Orphan";
    public string ModuleVersion => "1.0";
    public bool IsEnabledByDefault => true;
    public IReadOnlyList<string> Dependencies => ["NotInstalled"];
}

public sealed class CycleFirstModule : IModule
{
    public string ModuleName => "CycleFirst";
    public string ModuleVersion => "1.0";
    public bool IsEnabledByDefault => true;
    public IReadOnlyList<string> Dependencies => ["CycleSecond"];
}

public sealed class CycleSecondModule : IModule
{
    public string ModuleName => "CycleSecond";
    public string ModuleVersion => "1.0";
    public bool IsEnabledByDefault => true;
    public IReadOnlyList<string> Dependencies => ["CycleFirst"];
}

public sealed class ProbeRegistrar : IModuleServiceRegistrar
{
    public int Priority => 7;

    /// <summary>
    /// Adds one singleton instance per call, so a second run would make Assert.Single in the test
    /// fail.
    /// </summary>
    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
        => services.AddSingleton(new ProbeRegistration(Priority));
}
