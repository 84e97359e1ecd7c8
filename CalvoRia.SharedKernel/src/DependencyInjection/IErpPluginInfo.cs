namespace CalvoRia.SharedKernel.DependencyInjection;

/// <summary>
/// What ERP plug-in discovery found: the provider keys registered, the configured active one and
/// any problems met while loading plug-ins.
/// </summary>
public interface IErpPluginInfo
{
    IReadOnlyList<string> DiscoveredProviders { get; }

    string ActiveProvider { get; }

    IReadOnlyList<string> RegistrationIssues { get; }
}
