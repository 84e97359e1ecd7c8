using Microsoft.Extensions.Configuration;
using System.Runtime.Versioning;

namespace Telvonex.Soltevik.SecureConfig;

/// <summary>
/// Custom IConfigurationProvider that reads sensitive connection strings
/// from the encrypted SecureConfigStore, exposing them under
/// the Soltevik:ConnectionStrings:{dbName} key sub-tree.
/// </summary>
[SupportedOSPlatform("windows")]
public class SecureConfigurationProvider : ConfigurationProvider
{
    public override void Load()
    {
        // The store is read once per Load. Entries that fail to decrypt are left out.
        var secureValues = SecureConfigStore.GetAllConnectionStrings();
        foreach (var (dbName, connStr) in secureValues)
        {
            // For example, dbName "Billing" becomes the key "Soltevik:ConnectionStrings:Billing".
            Data[$"Soltevik:ConnectionStrings:{dbName}"] = connStr;
        }
    }
}

/// <summary>
/// Registers SecureConfigurationProvider as an IConfigurationSource.
/// </summary>
[SupportedOSPlatform("windows")]
public class SecureConfigurationSource : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new SecureConfigurationProvider();
    }
}

/// <summary>
/// Registers SecureConfigStore as a configuration source for ConnectionStrings.
/// </summary>
public static class SecureConfigurationExtensions
{
    [SupportedOSPlatform("windows")]
    public static IConfigurationBuilder AddSecureConfigStore(this IConfigurationBuilder builder)
    {
        // Sources added later override earlier ones for the same key, so the registration order
        // decides which value wins.
        return builder.Add(new SecureConfigurationSource());
    }
}
