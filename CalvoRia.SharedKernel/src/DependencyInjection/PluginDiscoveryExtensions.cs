/*
 * Finds ERP provider plugin modules at startup, lets each register its services, and publishes
 * what was found. AddErpPlugins first registers a null service as a fallback, then
 * DiscoverProviderModules loads candidate DLLs from the application directory, resolves known
 * plugin type names to pull their assemblies in, and scans every loaded assembly for concrete
 * module types, creating one instance of each. The configured active provider key is then checked
 * against the discovered modules. Problems are collected as text instead of being thrown, so
 * startup continues, and the issues, provider keys and a capabilities summary are registered as
 * singletons.
 */
using CalvoRia.SharedKernel.Contracts.Plugins;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CalvoRia.SharedKernel.DependencyInjection;

/// <summary>
/// Extension methods for discovering and registering ERP provider plugins
/// </summary>
public static class PluginDiscoveryExtensions
{
    /// <summary>
    /// Discover and register all ERP provider modules
    /// </summary>
    public static IServiceCollection AddErpPlugins(
        this IServiceCollection services,
        IConfiguration configuration,
        ILogger? logger = null)
    {
        // Collects non-fatal problems from every stage; the list ends up in ErpPluginInfo so
        // callers can see why a provider is unavailable.
        var registrationIssues = new List<string>();

        // ALWAYS register a NullErpService as a safe default
        services.AddKeyedScoped<IErpService, NullErpService>(ActiveErpProvider.None.ToString());
        services.AddScoped<IActiveErp, ActiveErp>();

        // Discover provider modules
        List<IErpProviderModule> providerModules;
        // Any exception escaping discovery leaves the module list empty and is recorded as an
        // issue rather than aborting startup.
        try
        {
            providerModules = DiscoverProviderModules(logger, configuration);
        }
        catch (Exception ex)
        {
            providerModules = new List<IErpProviderModule>();
            registrationIssues.Add($"ERP plugin discovery failed: {ex.Message}");
            if (logger != null)
            {
                logger.LogWarning(ex, "ERP plugin discovery failed. Continuing with NullErpService.");
            }
        }

        // If no modules found, NullErpService provides a safe fallback
        if (!providerModules.Any())
        {
            registrationIssues.Add("No ERP provider plugins were discovered. Ensure that ERP SDK assemblies are available in the application directory.");
            // With no modules, an unkeyed IErpService still resolves, to the null implementation.
            services.AddScoped<IErpService, NullErpService>();
        }

        // Register each discovered module
        foreach (var module in providerModules)
        {
            try
            {
                // Each module adds registrations to the shared collection; if it throws,
                // registrations it made before the throw stay in the collection, the failure is
                // recorded and the loop moves on.
                module.RegisterServices(services, configuration);
            }
            catch (Exception ex)
            {
                registrationIssues.Add($"Failed to register services for ERP provider '{module.ProviderKey}': {ex.Message}");
                if (logger != null)
                {
                    logger.LogWarning(ex, "Failed to register ERP provider {ProviderKey}. Continuing startup.", module.ProviderKey);
                }
            }
        }

        // Read ActiveErpProvider from configuration
        var activeProviderKey = configuration.GetValue<string>(
            ErpConfigurationKeys.GetFullKey("ActiveProvider"));

        // A null, empty or whitespace-only key takes this fallback path: info and capabilities are
        // published with an empty active provider and the method returns early, skipping the
        // implementation check below.
        if (string.IsNullOrWhiteSpace(activeProviderKey))
        {
            if (logger != null)
            {
                logger.LogWarning(
                    "{ConfigKey} is not configured. Registering NullErpService. Available providers: {Providers}",
                    ErpConfigurationKeys.GetFullKey("ActiveProvider"),
                    string.Join(", ", providerModules.Select(m => m.ProviderKey)));
            }

            // Microsoft DI resolves a single service from the last registration, so this unkeyed
            // registration wins over any unkeyed IErpService a module added above.
            services.AddScoped<IErpService, NullErpService>();
            services.AddSingleton<IErpPluginInfo>(new ErpPluginInfo(
                DiscoveredProviders: providerModules.Select(m => m.ProviderKey).ToList(),
                ActiveProvider: string.Empty,
                RegistrationIssues: registrationIssues));

            // Register the capabilities summary as a singleton so all consumers
            // (FeatureRouter, UI, validators) read the same effective configuration.
            services.AddSingleton<IErpProviderCapabilities>(BuildCapabilities(providerModules, string.Empty));

            return services;
        }

        // Verify the configured provider exists
        var selectedModule = providerModules.FirstOrDefault(m =>
            m.ProviderKey.Equals(activeProviderKey, StringComparison.OrdinalIgnoreCase));

        // The key is matched case-insensitively, so a configured 'abc' selects a module keyed
        // 'ABC'. An unmatched key only adds an issue and a warning, and is still published as the
        // active provider below.
        if (selectedModule == null)
        {
            registrationIssues.Add(
                $"No ERP plugin found for the configured provider key '{activeProviderKey}'. Available providers: {string.Join(", ", providerModules.Select(m => m.ProviderKey))}");

            if (logger != null)
            {
                logger.LogWarning(
                    "No ERP plugin found for configured provider key {ActiveProvider}. Continuing startup.",
                    activeProviderKey);
            }
        }

        // Verify that at least one provider module has an IErpService implementation
        foreach (var module in providerModules)
        {
            Type? serviceImplType = null;
            try
            {
                // A name-based check that only records issues; it does not change which services
                // are registered.
                serviceImplType = FindErpServiceImplementation(module.ProviderKey);
            }
            catch (Exception ex)
            {
                registrationIssues.Add($"Failed to inspect IErpService implementation for provider '{module.ProviderKey}': {ex.Message}");
                if (logger != null)
                {
                    logger.LogWarning(ex, "Failed to inspect ERP provider {ProviderKey}", module.ProviderKey);
                }
            }

            if (serviceImplType == null)
            {
                registrationIssues.Add($"Could not find an IErpService implementation for provider '{module.ProviderKey}'. Ensure the provider SDK contains a class that implements IErpService.");
            }
        }

        // Built after every check, so RegistrationIssues holds problems from discovery,
        // registration, key matching and implementation inspection.
        services.AddSingleton<IErpPluginInfo>(new ErpPluginInfo(
            DiscoveredProviders: providerModules.Select(m => m.ProviderKey).ToList(),
            ActiveProvider: activeProviderKey,
            RegistrationIssues: registrationIssues));

        // Register the capabilities summary as a singleton so all consumers
        // (FeatureRouter, UI, validators) read the same effective configuration.
        services.AddSingleton<IErpProviderCapabilities>(BuildCapabilities(providerModules, activeProviderKey));

        return services;
    }

    /// <summary>
    /// Build an <see cref="IErpProviderCapabilities"/> instance from the discovered
    /// provider modules and the currently active provider key.
    /// </summary>
    private static IErpProviderCapabilities BuildCapabilities(
        IReadOnlyList<IErpProviderModule> providerModules,
        string activeProviderKey)
    {
        // Both maps ignore case; if two modules share a key differing only in case, such as 'Abc'
        // then 'ABC', the later module in discovery order overwrites the earlier one's values.
        var accountMap = new Dictionary<string, AccountNumberKind>(StringComparer.OrdinalIgnoreCase);
        var unboundedMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in providerModules)
        {
            accountMap[module.ProviderKey] = module.AccountNumberKind;
            unboundedMap[module.ProviderKey] = module.SupportsUnboundedAccountRange;
        }
        return new ErpProviderCapabilities(activeProviderKey, accountMap, unboundedMap);
    }

    /// <summary>
    /// Runtime assembly scan: finds all non-abstract IErpProviderModule implementations
    /// in assemblies that are already loaded into the AppDomain.
    /// </summary>
    private static List<IErpProviderModule> DiscoverProviderModules(
        ILogger? logger,
        IConfiguration? configuration = null)
    {
        var modules = new List<IErpProviderModule>();

        try
        {
            // Order matters: pattern-matched DLLs are loaded first, then known type names are
            // resolved, which can load further assemblies; only after both does the AppDomain list
            // below include the plugin assemblies.
            LoadPluginAssembliesFromDisk(logger);
            EnsurePluginAssembliesLoaded(logger, configuration);

            // GetAssemblies returns an array snapshot; assemblies loaded during the scan are not
            // visited.
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (logger != null)
            {
                logger.LogDebug("Scanning {AssemblyCount} loaded assemblies for ERP plugins", loadedAssemblies.Length);
            }

            foreach (var assembly in loadedAssemblies)
            {
                try
                {
                    var assemblyName = assembly.GetName().Name ?? string.Empty;
                    // The name check only controls debug logging; every assembly is scanned
                    // whatever its name.
                    if (assemblyName.Contains("Erp", StringComparison.OrdinalIgnoreCase))
                    {
                        if (logger != null)
                        {
                            logger.LogDebug("Examining assembly: {AssemblyName}", assemblyName);
                        }
                    }

                    // If some types in an assembly cannot be loaded, GetTypes throws
                    // ReflectionTypeLoadException and the catch below skips the whole assembly,
                    // including any module types it contains.
                    var moduleTypes = assembly.GetTypes()
                        .Where(type =>
                            typeof(IErpProviderModule).IsAssignableFrom(type) &&
                            !type.IsInterface &&
                            !type.IsAbstract);

                    foreach (var type in moduleTypes)
                    {
                        if (logger != null)
                        {
                            logger.LogDebug("Found module type: {ModuleType}", type.FullName);
                        }

                        // Activator.CreateInstance needs a public parameterless constructor; if it
                        // throws, the general catch below abandons the rest of this assembly,
                        // while modules already added from it stay in the list.
                        var instance = Activator.CreateInstance(type) as IErpProviderModule;
                        if (instance != null)
                        {
                            if (logger != null)
                            {
                                logger.LogInformation("Discovered ERP provider module with ProviderKey: {ProviderKey}", instance.ProviderKey);
                            }
                            modules.Add(instance);
                        }
                    }
                }
                catch (ReflectionTypeLoadException te)
                {
                    var assemblyName = assembly.GetName().Name ?? "Unknown";
                    if (logger != null)
                    {
                        logger.LogWarning(te, "ReflectionTypeLoadException in assembly: {AssemblyName}", assemblyName);
                    }
                    // Some dependencies might not be in the AppDomain yet - not necessarily an error
                    if (te.LoaderExceptions != null)
                    {
                        // Entries in LoaderExceptions can be null, hence the per-entry check; each
                        // message is logged to show which dependency failed.
                        foreach (var le in te.LoaderExceptions)
                        {
                            if (le != null && logger != null)
                            {
                                logger.LogWarning("Loader exception: {LoaderException}", le.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    var assemblyName = assembly.GetName().Name ?? "Unknown";
                    if (logger != null)
                    {
                        logger.LogWarning(ex, "Exception scanning assembly {AssemblyName}", assemblyName);
                    }
                }
            }

            if (logger != null)
            {
                logger.LogInformation("Plugin discovery complete. Found {ModuleCount} provider module(s)", modules.Count);
            }
        }
        catch (Exception ex)
        {
            // Returns whatever modules were collected before the failure.
            if (logger != null)
            {
                logger.LogError(ex, "Failed to discover ERP provider modules during assembly scanning");
            }
        }

        return modules;
    }

    private static void LoadPluginAssembliesFromDisk(ILogger? logger)
    {
        // Per-file failures are logged and skipped; a failure outside the per-file loop, such as
        // while listing the directory, is swallowed without logging and leaves no disk-loaded
        // plugins.
        try
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Wildcard patterns applied to the top-level application directory only; subfolders
            // are not searched.
            var patterns = new[] { "Telvonex.Dalrofen.*.dll", "*Dalrofen*.dll", "*Sage*.dll" };

            foreach (var pattern in patterns)
            {
                foreach (var dll in Directory.GetFiles(baseDirectory, pattern, SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var assemblyName = AssemblyName.GetAssemblyName(dll);
                        // Comparing the file's assembly name against every loaded assembly keeps a
                        // DLL from being loaded twice, including one matched by more than one
                        // pattern.
                        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), assemblyName)))
                        {
                            if (logger != null)
                            {
                                logger.LogDebug("Loading assembly: {AssemblyName}", assemblyName.Name);
                            }
                            // Once loaded, the assembly appears in AppDomain.GetAssemblies for the
                            // scan that follows.
                            Assembly.LoadFrom(dll);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger != null)
                        {
                            logger.LogWarning(ex, "Failed to load assembly {FileName}", Path.GetFileName(dll));
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private static void EnsurePluginAssembliesLoaded(ILogger? logger, IConfiguration? configuration = null)
    {
        // Assembly-qualified names of plugin module types; the case-insensitive set means a
        // configured entry differing only in case from a default adds nothing.
        var knownPluginTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CalvoRia.ErpPlugin.Dalrofen.DalrofenErpModule, CalvoRia.ErpPlugin.Dalrofen",
            "CalvoRia.ErpPlugin.Sage.SageErpModule, CalvoRia.ErpPlugin.Sage",
        };

        // Extra names come from ErpSettings:KnownPluginTypes bound as a string array; with no
        // configuration, a missing section or an empty array, only the two defaults are tried.
        var configuredTypes = configuration?.GetSection("ErpSettings:KnownPluginTypes").Get<string[]>();
        if (configuredTypes is { Length: > 0 })
        {
            foreach (var configuredType in configuredTypes)
            {
                knownPluginTypes.Add(configuredType);
            }
        }

        foreach (var knownPluginType in knownPluginTypes)
        {
            try
            {
                // The resolved type is discarded: resolving an assembly-qualified name loads its
                // assembly as a side effect, which is what lets the later scan see the module.
                // With throwOnError false a type that is not found yields null, but some load
                // failures can still throw and are caught here.
                var type = Type.GetType(knownPluginType, throwOnError: false);
                if (type != null && logger != null)
                {
                    logger.LogDebug("Loaded plugin type: {PluginType}", type.FullName);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogWarning(ex, "Could not load type '{TypeName}'", knownPluginType);
                }
            }
        }
    }

    /// <summary>
    /// Returns the first concrete IErpService type, in assembly load order, whose simple name or
    /// namespace contains the provider key, ignoring case; for key 'Abc', both 'AbcErpService' and
    /// a type in namespace 'Plugins.Abc' match. Assemblies that fail to load their types are
    /// skipped silently, and null means no match.
    /// </summary>
    private static Type? FindErpServiceImplementation(string providerKey)
    {
        try
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var serviceImplType = assembly.GetTypes()
                        .Where(type =>
                            typeof(IErpService).IsAssignableFrom(type) &&
                            !type.IsInterface &&
                            !type.IsAbstract)
                        .FirstOrDefault(type =>
                            type.Name.Contains(providerKey, StringComparison.OrdinalIgnoreCase) ||
                            type.Namespace?.Contains(providerKey, StringComparison.OrdinalIgnoreCase) == true);

                    if (serviceImplType != null)
                    {
                        return serviceImplType;
                    }
                }
                catch (ReflectionTypeLoadException)
                {
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Only a failure outside the per-assembly handlers reaches here; it is wrapped with
            // the provider key, and the caller records it as an issue.
            throw new InvalidOperationException($"Failed to find IErpService implementation for provider '{providerKey}'.", ex);
        }

        return null;
    }
}

/// <summary>
/// Snapshot of discovery results registered as the IErpPluginInfo singleton; ActiveProvider is
/// empty when no provider key was configured.
/// </summary>
internal record ErpPluginInfo(
    IReadOnlyList<string> DiscoveredProviders,
    string ActiveProvider,
    IReadOnlyList<string> RegistrationIssues)
    : IErpPluginInfo;
