using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Contracts.Modules;

/// <summary>
/// Extension methods for IServiceCollection to enable module discovery and registration
/// </summary>
public static class ModuleDiscoveryExtensions
{
    /// <summary>
    /// Discovers and registers all modules found in the current AppDomain.
    /// Modules are discovered by scanning for classes that implement IModule with assemblies starting with "CalvoRia.Modules.".
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configuration">Application configuration</param>
    /// <param name="logger">Optional logger for debugging</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddModules(
        this IServiceCollection services,
        IConfiguration configuration,
        ILogger? logger = null)
    {
        // Modules come from loaded assemblies plus matching DLLs in the application directory.
        var moduleAssemblies = DiscoverModuleAssemblies(logger);

        var moduleTypes = moduleAssemblies
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IModule).IsAssignableFrom(t))
            .ToList();

        if (logger != null)
        {
            logger.LogInformation("Discovered {Count} module(s): {Modules}",
                moduleTypes.Count,
                string.Join(", ", moduleTypes.Select(t => t.Name)));
        }

        // Create module instances
        var modules = new List<(IModule Instance, Type ModuleType)>();

        foreach (var moduleType in moduleTypes)
        {
            try
            {
                // This needs a public parameterless constructor. A module that fails to construct
                // is logged and left out, and startup continues without it.
                var module = Activator.CreateInstance(moduleType) as IModule;
                if (module != null)
                {
                    modules.Add((module, moduleType));
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to create instance of module {ModuleType}", moduleType.Name);
            }
        }

        // Sort by dependencies (topological sort)
        var sortedModules = TopologicalSort(modules);

        // Track enabled modules for dependency checking
        var enabledModules = new List<string>();
        // OrderBy is stable, so registrars with equal Priority keep dependency order. A different
        // Priority can still place a module before its dependencies.
        var moduleRegistrars = new List<(IModuleServiceRegistrar Registrar, IModule Module)>();

        // First pass: Collect enabled modules and their registrars
        foreach (var (module, moduleType) in sortedModules)
        {
            // Check if module is enabled
            var isEnabled = configuration.GetValue<bool>(
                $"{module.ConfigurationSection}:Enabled",
                module.IsEnabledByDefault);

            // The key "Modules:{ModuleName}:Enabled" overrides IsEnabledByDefault. When the key is
            // absent, the module's default applies.
            if (!isEnabled)
            {
                logger?.LogInformation("Module {ModuleName} is disabled", module.ModuleName);
                continue;
            }

            // Check dependencies
            var missingDependencies = module.Dependencies
                .Except(enabledModules)
                .ToList();

            // A dependency counts only if it was already accepted earlier in sorted order. A
            // disabled, missing or skipped dependency skips this module, and the skip cascades to
            // its own dependents.
            if (missingDependencies.Any())
            {
                logger?.LogWarning(
                    "Module {ModuleName} requires dependencies: {Dependencies}. Skipping.",
                    module.ModuleName,
                    string.Join(", ", missingDependencies));
                continue;
            }

            // Find and create the service registrar
            var registrarType = moduleType.Assembly.GetTypes()
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IModuleServiceRegistrar).IsAssignableFrom(t));

            if (registrarType == null)
            {
                logger?.LogWarning("Module {ModuleName} has no service registrar", module.ModuleName);
                continue;
            }

            var registrar = Activator.CreateInstance(registrarType) as IModuleServiceRegistrar;
            if (registrar != null)
            {
                moduleRegistrars.Add((registrar, module));
                // A module is marked enabled only once its registrar exists. Dependents of a
                // module without a registrar are skipped too.
                enabledModules.Add(module.ModuleName);
            }
        }

        // Second pass: Register services in priority order
        foreach (var (registrar, module) in moduleRegistrars.OrderBy(r => r.Registrar.Priority))
        {
            logger?.LogInformation("Registering module {ModuleName} v{Version} (Priority: {Priority})",
                module.ModuleName, module.ModuleVersion, registrar.Priority);

            registrar.RegisterServices(services, configuration);
        }

        // Store module registry for runtime access
        services.AddSingleton<IModuleRegistry>(new ModuleRegistry(sortedModules.Select(m => new ModuleInfo
        {
            Name = m.Module.ModuleName,
            Version = m.Module.ModuleVersion,
            IsEnabled = enabledModules.Contains(m.Module.ModuleName),
            IsEnabledByDefault = m.Module.IsEnabledByDefault,
            Dependencies = m.Module.Dependencies,
            ModuleType = m.ModuleType,
            ServiceRegistrarType = m.ModuleType.Assembly.GetTypes()
                .FirstOrDefault(t => typeof(IModuleServiceRegistrar).IsAssignableFrom(t)),
            AssemblyName = m.ModuleType.Assembly.GetName().Name ?? "Unknown"
        }).ToList()));

        if (logger != null)
        {
            logger.LogInformation("Successfully registered {Count} module(s)", enabledModules.Count);
        }

        return services;
    }

    private static List<Assembly> DiscoverModuleAssemblies(ILogger? logger)
    {
        var assemblies = new List<Assembly>();

        // Assemblies that are already loaded in the AppDomain
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name?.StartsWith("CalvoRia.Modules.") ?? false)
            .ToList();

        assemblies.AddRange(loadedAssemblies);

        // Scan for DLLs in the application directory
        var appDirectory = AppContext.BaseDirectory;
        // An assembly already in the list with the same FullName is not added twice.
        var moduleDlls = Directory.GetFiles(appDirectory, "CalvoRia.Modules.*.dll");

        foreach (var dllPath in moduleDlls)
        {
            try
            {
                var assembly = Assembly.LoadFrom(dllPath);
                if (!assemblies.Any(a => a.FullName == assembly.FullName))
                {
                    assemblies.Add(assembly);
                    logger?.LogDebug("Loaded module assembly: {Assembly}", assembly.GetName().Name);
                }
            }
            catch (Exception ex)
            {
                // A DLL that cannot be loaded is logged and skipped, and discovery goes on.
                logger?.LogWarning(ex, "Failed to load module assembly: {DllPath}", dllPath);
            }
        }

        return assemblies;
    }

    /// <summary>
    /// Returns modules with dependencies before dependents. For example, A depending on B in input
    /// [A, B] yields [B, A].
    /// </summary>
    private static List<(IModule Module, Type ModuleType)> TopologicalSort(
        List<(IModule Module, Type ModuleType)> modules)
    {
        var sorted = new List<(IModule, Type)>();
        var visited = new HashSet<string>();

        void Visit(IModule module, Type moduleType)
        {
            // Visits are keyed by ModuleName, so of two modules with the same name only the first
            // is kept. A module is marked before its dependencies are walked, so a dependency cycle
            // ends here instead of recursing.
            if (!visited.Add(module.ModuleName))
                return;

            foreach (var dependency in module.Dependencies)
            {
                var dependencyModule = modules.FirstOrDefault(m => m.Module.ModuleName == dependency);
                // If no module has this name, the lookup returns the default tuple with a null
                // Module. That dependency is ignored here, and AddModules later skips the
                // dependent.
                if (dependencyModule.Module != null)
                {
                    Visit(dependencyModule.Module, dependencyModule.ModuleType);
                }
            }

            // The module is added only after all its dependencies, which gives dependency-first
            // order.
            sorted.Add((module, moduleType));
        }

        foreach (var (module, moduleType) in modules)
        {
            Visit(module, moduleType);
        }

        return sorted;
    }
}

/// <summary>
/// Runtime module registry for querying loaded modules
/// </summary>
internal sealed class ModuleRegistry : IModuleRegistry
{
    /// <summary>
    /// Holds every discovered module in dependency order, disabled ones included. IsEnabled tells
    /// them apart.
    /// </summary>
    private readonly List<ModuleInfo> _modules;

    public ModuleRegistry(List<ModuleInfo> modules)
    {
        _modules = modules;
    }

    public IReadOnlyList<ModuleInfo> GetAllModules() => _modules.AsReadOnly();

    /// <summary>
    /// Exact, case-sensitive name match. Returns null when nothing matches.
    /// </summary>
    public ModuleInfo? GetModule(string moduleName) =>
        _modules.FirstOrDefault(m => m.Name == moduleName);

    public IReadOnlyList<ModuleInfo> GetEnabledModules() =>
        _modules.Where(m => m.IsEnabled).ToList();
}

/// <summary>
/// Information about a registered module
/// </summary>
public sealed record ModuleInfo
{
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required bool IsEnabled { get; init; }
    public required bool IsEnabledByDefault { get; init; }
    public required IReadOnlyList<string> Dependencies { get; init; }
    public required Type ModuleType { get; init; }
    public required Type? ServiceRegistrarType { get; init; }
    public required string AssemblyName { get; init; }
}
