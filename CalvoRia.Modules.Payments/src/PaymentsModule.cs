using System.Reflection;
using CalvoRia.SharedKernel.Contracts.Modules;

namespace CalvoRia.Modules.Payments;

/// <summary>
/// The Payments module as module discovery finds it; <see cref="PaymentsServiceRegistrar"/> registers its services.
/// </summary>
public sealed class PaymentsModule : IModule
{
    public const string Name = "Payments";

    public string ModuleName => Name;
    public string ModuleVersion => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
    public bool IsEnabledByDefault => true;
}
